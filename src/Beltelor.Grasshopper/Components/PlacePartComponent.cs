/*
 * Finds a rigid placement (X, Y and rotation about Z) of a workpiece relative to the robot base
 * from which the robot can follow every toolpath frame without collision. SolveInstance only
 * gathers the inputs into an InputSnapshot with a text fingerprint. It emits the stored
 * ResultBundle only when that fingerprint still matches the current inputs. The button hands the
 * latest snapshot to RunSearch on a background task. RunSearch parses the URDF, applies joint
 * locks, resolves the tool, runs the optimiser with one reporting evaluator per worker, validates
 * the best distinct candidates on every frame, and writes the report. The worker shares _result,
 * _running, the latest trial and the best-so-far transform with the UI thread, then schedules a
 * new solution so SolveInstance publishes the finished result.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Eto.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Beltelor.Collision;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Rhino;
using Rhino.Geometry;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Px - PlacePart. Finds the rigid placement of the workpiece on the robot-base
    /// plane that admits a collision-free toolpath.
    ///
    /// The optimisation runs in the component's own worker task, never on the
    /// Grasshopper solve thread, and can be cancelled from the button.
    ///
    /// Trigger model: sliders and recomputes never start the run. Optimisation starts
    /// only when the user presses the button.
    /// </summary>
    public class PlacePartComponent : GH_Component
    {
        // ---------------------------------------------------------------- job state

        private CancellationTokenSource? _cts;
        /// <summary>
        /// Handle of the background job started by the button; a new task replaces it on every
        /// start.
        /// </summary>
        private Task? _task;
        /// <summary>
        /// Written by the worker's finally block and read on the UI thread by the button, the solve
        /// and the preview code. The button uses it to decide whether a click cancels or starts a
        /// run.
        /// </summary>
        private volatile bool _running;
        /// <summary>
        /// Last progress line pushed by the worker; SolveInstance copies it into Message while a
        /// run is active, so a recompute mid-run keeps showing progress.
        /// </summary>
        private string _progressText = "";

        /// <summary>
        /// Replaced by a fresh object on every evaluation rather than mutated, so a reader always
        /// gets a transform and feasible fraction from the same evaluation through one reference
        /// read.
        /// </summary>
        private volatile TrialGhost? _latestTrial;
        /// <summary>
        /// Per-run copy of the snapshot's showTrials flag; the preview methods read this instead of
        /// the snapshot, which a later solve may replace.
        /// </summary>
        private volatile bool _showTrials;
        /// <summary>
        /// Transform is a multi-field struct, so this and _previewBestValid are only written and
        /// read together under _previewLock to avoid a torn value.
        /// </summary>
        private Transform _previewBest = Transform.Identity;
        private bool _previewBestValid;
        private readonly object _previewLock = new();   // the worker writes _previewBest while the UI draws it
        /// <summary>
        /// The eight corners of the part's bounding box in its unplaced coordinates; the preview
        /// moves them by each candidate transform instead of transforming the whole mesh.
        /// </summary>
        private Point3d[]? _partBoxCorners;
        /// <summary>
        /// UTC ticks of the last redraw request, updated with Interlocked so concurrent evaluator
        /// threads throttle redraws without a lock.
        /// </summary>
        private long _lastRedrawTicks;

        /// <summary>
        /// Upper bound on placements validated on every frame, counting the screening favourite.
        /// </summary>
        private const int ValidationCandidates = 5;

        // The inputs of the last solve; the button starts a run from these. A solve only
        // displays the stored result — it never starts the optimisation.
        private InputSnapshot? _snapshot;
        /// <summary>
        /// Written once by the worker's finally block and only read by SolveInstance, which shows
        /// it only while its fingerprint equals the current snapshot's.
        /// </summary>
        private ResultBundle?  _result;

        /// <summary>
        /// One evaluated placement for the live preview: the candidate transform and the fraction
        /// of screened frames it reached.
        /// </summary>
        private sealed class TrialGhost { public Transform T; public double FeasibleFraction; }
        /// <summary>
        /// Everything one solve read from the inputs. Each solve builds a new instance, and a
        /// running job keeps its own reference, so later edits in the canvas cannot change a search
        /// in progress.
        /// </summary>
        private sealed class InputSnapshot
        {
            public string UrdfPath = "";
            public List<Plane> Frames = new();
            public List<GH_Path> BranchPaths = new();
            public List<int> BranchCounts = new();
            public Mesh? PartMesh;
            public List<Mesh> Obstacles = new();
            public ToolData? Tool;
            public Interval BoundsX = Interval.Unset, BoundsY = Interval.Unset, BoundsRotDeg = Interval.Unset;
            public double PosTol = 1.0;
            public bool SpinFree = true;
            /// <summary>
            /// Stride 0 means the screening stride is picked automatically when the options are
            /// built.
            /// </summary>
            public int Stride; public int GridDivs = 8, Population = 12, Generations = 40, Seed = 42;
            /// <summary>
            /// Order is path length, dexterity, joint-limit margin, tool wind-up; RunSearch maps
            /// index 0..3 onto those option weights.
            /// </summary>
            public double[] Weights = { 1.0, 1.0, 1.0, 1.0 };
            public bool ShowTrials;
            public List<string> LockJoints = new();   // "name=deg"
            public List<string> HullLinks  = new();   // user asked for hull mode on these
            public bool AllowToolWorkpieceContact;
            /// <summary>
            /// Point3d.Unset and Plane.Unset are not used as markers; the HasTcpPoint/HasTcpPlane
            /// flags say whether a valid value was wired.
            /// </summary>
            public Point3d TcpPoint = Point3d.Unset;               // derived-tool input ⇒ ToolData
            public Plane   TcpPlane = Plane.Unset;                 // FULL tool-tip plane (incl. angles) ⇒ ToolData
            /// <summary>
            /// Always stored in radians, already converted from degrees when useDegrees is true.
            /// </summary>
            public List<double> TcpJointStateRad = new();          // pose the user picked the tip at
            public bool      HasTcpPoint, HasTcpPlane;
            /// <summary>
            /// Text summary of the inputs that affect the result; it is compared with
            /// ResultBundle.Fingerprint to detect a stale result.
            /// </summary>
            public string Fingerprint = "";
        }

        /// <summary>
        /// Wraps an evaluator and reports every evaluated placement and its score to a
        /// callback. The evaluator is not thread-safe, so one is built per worker; this
        /// wrapper forwards Dispose.
        /// </summary>
        private sealed class TrialReportingEvaluator : IPlacementEvaluator
        {
            /// <summary>
            /// The real evaluator; scores pass through unchanged and Dispose is forwarded to it.
            /// </summary>
            private readonly IPlacementEvaluator _inner;
            private readonly Action<double[], PlacementScore> _onEval;

            /// <summary>
            /// onEval runs synchronously on the evaluating thread, once per Evaluate call, after
            /// the score is computed.
            /// </summary>
            public TrialReportingEvaluator(IPlacementEvaluator inner, Action<double[], PlacementScore> onEval)
            { _inner = inner; _onEval = onEval; }

            public PlacementScore Evaluate(double[] x)
            {
                var s = _inner.Evaluate(x);
                try { _onEval?.Invoke(x, s); } catch { /* a display hiccup must never abort the run */ }
                return s;
            }

            /// <summary>
            /// The wrapper owns the inner evaluator, so disposing the wrapper releases its buffers.
            /// </summary>
            public void Dispose() => _inner.Dispose();
        }

        /// <summary>
        /// Everything one finished or failed run produces, keyed by the fingerprint of the snapshot
        /// it was computed from.
        /// </summary>
        private sealed class ResultBundle
        {
            public string Fingerprint = "";
            public Transform Placement = Transform.Identity;
            /// <summary>
            /// Stays NaN in the bundle built when a search throws, since no validation ran.
            /// </summary>
            public double BestScore = double.NaN;
            public double FeasibleFraction;      // of the WHOLE path
            public List<double[]> Trajectory = new();
            /// <summary>
            /// Codes follow the frameOK output: 0 feasible, 1 unreached, 2 collision.
            /// </summary>
            public List<int> FrameStatus = new();   // per-frame failure reason
            public ToolData? EffectiveTool;
            /// <summary>
            /// Full text log for the report output; it is built before the final infeasibility
            /// warning is added, so that warning appears only as a runtime message.
            /// </summary>
            public string Report = "";
            public List<string> Warnings = new();
            public List<string> Notes = new();   // informational (not printed as warnings)
        }

        // ---------------------------------------------------------------- GH wiring

        public PlacePartComponent()
          : base("Beltelor Place Part", "Px-PlacePart",
                "Finds where to put the workpiece so the robot can reach the whole toolpath without hitting anything.\n\nIt searches positions and rotations on the table, rejecting any placement where a frame cannot be reached or the robot collides, then prefers the ones that are comfortable rather than at full stretch.\n\nClick the button to start or cancel. The search runs in the background — no slider or recompute can trigger it.",
                "Beltelor", "Planning") { }

        /// <summary>
        /// Grasshopper identifies saved component instances by this Guid, so changing it breaks
        /// existing definitions that contain this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("7A4E9C21-5B8D-4F3A-9E67-2C1D8B0A6F54");
        public override GH_Exposure Exposure => GH_Exposure.secondary;

        public override void CreateAttributes()
        {
            // Replaces the default attributes with a button that calls OnButtonClicked on the UI
            // thread.
            m_attributes = new Beltelor.Grasshopper.Helpers.WizardButtonAttributes(this, "Optimize / Cancel", OnButtonClicked);
        }

        /// <summary>
        /// SolveInstance reads inputs by position, 0 = urdfPath through 23 = toolContact, so adding
        /// or reordering a parameter here means renumbering every GetData call and the Optional
        /// indices below.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddTextParameter("urdfPath", "urdf", "Path to .urdf file", GH_ParamAccess.item);
            p.AddPlaneParameter("frames", "F",
                "Toolpath frames from Px-Slice / Px-CurvedSlice (tree {layer;path}). "
                + "Slicer convention assumed: frame Z ≈ up-vector; tool approach = -Z.",
                GH_ParamAccess.tree);
            p.AddMeshParameter("partMesh", "M",
                "Workpiece mesh (collides with the robot at the candidate placement; convex hull).",
                GH_ParamAccess.item);
            p.AddMeshParameter("obstacles", "obs", "Environment obstacle meshes (robot base frame, mm).",
                GH_ParamAccess.list);
            p.AddGenericParameter("tool", "tool", "ToolData from Px-TCP (TCP offset from flange).",
                GH_ParamAccess.item);
            p.AddIntervalParameter("boundsX", "bX", "Search interval for part-center X (mm). Default: 0.25–0.85 × reach.",
                GH_ParamAccess.item);
            p.AddIntervalParameter("boundsY", "bY", "Search interval for part-center Y (mm). Default: ±0.5 × reach.",
                GH_ParamAccess.item);
            p.AddIntervalParameter("boundsRot", "bR", "Search interval for rotation about Z (degrees). Default: ±180.",
                GH_ParamAccess.item);
            p.AddNumberParameter("posTol", "tol",
                "How close the tool has to get for a frame to count as reachable (mm).\nDefault 1.0 for printing; try ~0.1 for milling.",
                GH_ParamAccess.item, 1.0);
            p.AddBooleanParameter("spinFree", "spin",
                "True (printing): the tool may spin freely about its own axis — the solver uses that freedom to reach more frames. False (milling): frame orientation is locked exactly as wired.",
                GH_ParamAccess.item, true);
            p.AddIntegerParameter("stride", "N",
                "Speed/accuracy trade for the search: check every Nth frame instead of all of them.\n0 (default) picks a safe value automatically. Larger = faster but less reliable.\nThe value used is stated in the report.",
                GH_ParamAccess.item, 0);
            p.AddIntegerParameter("gridDivs", "grid",
                "Advanced — coarse-search resolution per axis. Higher = slower, more thorough.",
                GH_ParamAccess.item, 8);
            p.AddIntegerParameter("population", "pop",
                "Advanced — candidates tried per refinement round.",
                GH_ParamAccess.item, 12);
            p.AddIntegerParameter("generations", "gens",
                "Advanced — number of refinement rounds.",
                GH_ParamAccess.item, 40);
            p.AddNumberParameter("weights", "W",
                "Advanced — relative importance of the quality terms [path length, dexterity, joint-limit margin, tool wind-up].",
                GH_ParamAccess.list);
            p.AddIntegerParameter("seed", "seed",
                "Random seed — the same seed reproduces the same search.",
                GH_ParamAccess.item, 42);
            p.AddBooleanParameter("showTrials", "show",
                "Live-preview the LATEST candidate placement in the viewport while the "
                + "search runs (part bounding box, red = infeasible → green = feasible; "
                + "thick green = best so far). Off by default.",
                GH_ParamAccess.item, false);
            p.AddBooleanParameter("useDegrees", "deg",
                "True (default): trajectory output in degrees — matches Px-JointTst / Px-CartPath / Px-RRT. False: radians.",
                GH_ParamAccess.item, true);
            p.AddTextParameter("lockJoints", "lock",
                "Hold a joint at a fixed angle for this run: 'gripper=0' (degrees).\n\nThe joint leaves the reach solution but stays in the collision model at that angle. Your URDF file is not modified.\n\nUse it when the URDF puts a gripper on the arm chain.",
                GH_ParamAccess.list);
            p.AddPointParameter("tcpPoint", "tip",
                "The tool tip as a POINT — the offset is worked out for you.\n\nEasiest option when the end-effector is already in the URDF (RoArm / SO-ARM).\n\n⚠ Pick the point with the robot displayed at the pose in tcpJointState (default: all zeros), or the offset is wrong. Ignored if a Px-TCP tool is wired.",
                GH_ParamAccess.item);
            p.AddNumberParameter("tcpJointState", "tipPose",
                "The joint angles the robot was displayed at when you picked tcpPoint / tcpPlane (active joints, in the same units as useDegrees). Default: all zeros.",
                GH_ParamAccess.list);
            p.AddPlaneParameter("tcpPlane", "tipPln",
                "The tool tip as a PLANE: origin at the tip, Z pointing the way the tool points.\n\nUse instead of tcpPoint for angled or side-mounted tools, where a bare point would assume the tool points straight out of the flange.\n\n⚠ Same pose rule as tcpPoint. Overrides tcpPoint; a Px-TCP tool overrides both.",
                GH_ParamAccess.item);
            p.AddTextParameter("hullLinks", "hulls",
                "Robot links to collide using their true shape instead of a fitted capsule.\n\nCapsules are fast but bulge around short wrist and gripper links, reporting collisions that are not really there. True shapes are accurate but slower — the report shows the time difference.\n\nNames must match your URDF's link names. Empty = capsules everywhere.",
                GH_ParamAccess.list);
            p.AddBooleanParameter("toolContact", "toolContact",
                "Turn ON for layer-by-layer printing (default off).\n\nA printing path is checked against the FINISHED part, so below the top layer the tool sits in material that has not been printed yet — reported as a collision at nearly every frame. The tool is still checked against the robot and the environment.\n\n⚠ A genuine tool-into-part crash will NOT be reported. Leave OFF for milling or inspection on existing geometry.",
                GH_ParamAccess.item, false);
            // Solver knobs, optimisation bounds and easing inputs all get sensible
            // defaults — only urdf and frames are required.
            for (int i = 2; i <= 7; i++) p[i].Optional = true;
            // Index 14 is weights, which has no default value and needs the flag. Indices 8–13 and
            // 15 are given defaults at registration.
            p[14].Optional = true;
            p[16].Optional = true;   // showTrials
            p[17].Optional = true;   // useDegrees
            p[18].Optional = true;   // lockJoints
            p[19].Optional = true;   // tcpPoint
            p[20].Optional = true;   // tcpJointState
            p[21].Optional = true;   // tcpPlane
            p[22].Optional = true;   // hullLinks
            p[23].Optional = true;   // toolContact
        }

        /// <summary>
        /// Output positions 0..7 are what SolveInstance writes to: placement, placedFrames,
        /// trajectory, score, feasibleFraction, report, frameOK, tool.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager p)
        {
            p.AddTransformParameter("placement", "T",
                "Optimal rigid placement — apply to the part mesh and any part-frame geometry.",
                GH_ParamAccess.item);
            p.AddPlaneParameter("placedFrames", "F",
                "Toolpath frames under the optimal placement (same tree structure as input).",
                GH_ParamAccess.tree);
            p.AddNumberParameter("trajectory", "traj",
                "Validated joint trajectory at the optimal placement (one branch per frame; degrees by default — see useDegrees input). Wire into Px-JointTst / Px-CartPath seeds / Px-RRT.",
                GH_ParamAccess.tree);
            p.AddNumberParameter("score", "s",
                "Best fitness score (lower is better; feasible placements always beat infeasible).",
                GH_ParamAccess.item);
            p.AddNumberParameter("feasibleFraction", "ff",
                "Fraction of toolpath frames feasible at the best placement (full validation sweep).",
                GH_ParamAccess.item);
            p.AddTextParameter("report", "log",
                "Search diagnostics.",
                GH_ParamAccess.item);
            p.AddIntegerParameter("frameOK", "ok",
                "Per-frame failure reason, one branch per frame matching the trajectory tree:\n"
                + "0 = feasible | 1 = UNREACHED (IK position error over tolerance — a bounds/standoff/reach problem) | 2 = COLLISION (a shape/obstacle problem).\n"
                + "Use to filter the trajectory playback to feasible frames.",
                GH_ParamAccess.tree);
            p.AddGenericParameter("tool", "tool",
                "The ToolData this run ACTUALLY used — the explicit 'tool' input when one " +
                "was wired, otherwise the ToolData derived from tcpPlane/tcpPoint at " +
                "tcpJointState (previously internal and unreachable).\n\n" +
                "Wire this into Px-CartPath 'tool' and Px-CaptureScene 'tool' so all three " +
                "components share one tool by construction. Reconstructing it by hand with " +
                "a second Px-TCP is how the two silently disagree.\n\n" +
                "Empty when the run was genuinely tool-less (TCP = the URDF terminal frame).",
                GH_ParamAccess.item);
        }

        // ---------------------------------------------------------------- solve path

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // A fresh snapshot each solve; _snapshot is only replaced once the required inputs and
            // at least one frame are present.
            var snap = new InputSnapshot();
            // Returning here leaves the previous _snapshot in place, so the button can still start
            // a run from the last complete inputs.
            if (!DA.GetData(0, ref snap.UrdfPath)) return;
            if (!DA.GetDataTree(1, out GH_Structure<GH_Plane> frameTree)) return;
            DA.GetData(2, ref snap.PartMesh);
            DA.GetDataList(3, snap.Obstacles);
            snap.Tool = Beltelor.Grasshopper.Helpers.ToolInput.Read(this, DA, 4);

            // An unwired interval stays Interval.Unset, which is not valid, so RunSearch falls
            // back to bounds derived from the reach.
            var bX = Interval.Unset; var bY = Interval.Unset; var bRot = Interval.Unset;
            if (DA.GetData(5, ref bX)) snap.BoundsX = bX;
            if (DA.GetData(6, ref bY)) snap.BoundsY = bY;
            if (DA.GetData(7, ref bRot)) snap.BoundsRotDeg = bRot;

            // GetData leaves the field untouched when the input is empty, so the snapshot's
            // initialiser values act as defaults.
            DA.GetData(8, ref snap.PosTol);
            DA.GetData(9, ref snap.SpinFree);
            DA.GetData(10, ref snap.Stride);
            DA.GetData(11, ref snap.GridDivs);
            DA.GetData(12, ref snap.Population);
            DA.GetData(13, ref snap.Generations);
            var weights = new List<double>();
            // A list with fewer than four values is ignored, so [2, 1] keeps {1, 1, 1, 1}; only
            // the first four of a longer list are used.
            if (DA.GetDataList(14, weights) && weights.Count >= 4)
                snap.Weights = weights.Take(4).ToArray();
            DA.GetData(15, ref snap.Seed);
            DA.GetData(16, ref snap.ShowTrials);
            // useDegrees is kept out of the snapshot and fingerprint because it only changes how
            // the stored radians are emitted. Toggling it reformats the output without staling the
            // result.
            bool useDegrees = true;
            DA.GetData(17, ref useDegrees);
            DA.GetDataList(18, snap.LockJoints);

            Point3d tcpPt = Point3d.Unset;
            if (DA.GetData(19, ref tcpPt) && tcpPt.IsValid) { snap.TcpPoint = tcpPt; snap.HasTcpPoint = true; }
            var tipState = new List<double>(); DA.GetDataList(20, tipState);
            // With useDegrees on, a wired 90 becomes 1.5708 rad; the same flag governs the
            // trajectory output units.
            snap.TcpJointStateRad = tipState.Select(v =>
                useDegrees ? v * Math.PI / 180.0 : v).ToList();   // same unit contract as the output
            Plane tcpPl = Plane.Unset;
            if (DA.GetData(21, ref tcpPl) && tcpPl.IsValid) { snap.TcpPlane = tcpPl; snap.HasTcpPlane = true; }
            DA.GetDataList(22, snap.HullLinks);
            DA.GetData(23, ref snap.AllowToolWorkpieceContact);

            // The tree is flattened in path order, and each branch's path and count are recorded,
            // so placedFrames can be rebuilt with the same structure. Branches {0;0} with 3 frames
            // and {0;1} with 2 become 5 flat frames with counts [3, 2].
            foreach (var path in frameTree.Paths)
            {
                var branch = frameTree.get_DataList(path);
                snap.BranchPaths.Add(path);
                snap.BranchCounts.Add(branch.Count);
                foreach (var f in branch.Cast<GH_Plane>()) snap.Frames.Add(f.Value);
            }
            // With no frames the method returns before the snapshot is stored, so an empty tree
            // cannot become the start point of a run.
            if (snap.Frames.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No frames supplied.");
                return;
            }

            snap.Fingerprint = ComputeFingerprint(snap);

            // The snapshot is ALWAYS stored: the button must be able to start a run at
            // any time after a solve.
            _snapshot = snap;

            // While a run is active this shows the worker's latest progress; otherwise it shows
            // whether a result exists.
            Message = _running ? _progressText : (_result != null ? "done" : "ready — click Optimize");

            // Local copy, because the worker can assign _result at any time between the checks
            // below.
            var res = _result;
            if (res is null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "Click the Optimize button to run the placement search (runs off the solve thread).");
                return;
            }
            // A result from other inputs is withheld entirely rather than shown next to the new
            // inputs.
            if (res.Fingerprint != snap.Fingerprint)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "Inputs changed since this result was computed — result is stale and not emitted. Re-run the optimisation.");
                return;
            }

            // Warnings and notes are replayed on every solve, because runtime messages are cleared
            // each time the component solves.
            foreach (var w in res.Warnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
            foreach (var n in res.Notes) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, n);

            DA.SetData(0, res.Placement);

            // Rebuilds the input tree shape from the recorded counts; idx walks the flat frame
            // list in the order it was filled. Plane is a struct, so f is a copy and the snapshot
            // frames stay unplaced.
            var placedTree = new GH_Structure<GH_Plane>();
            int idx = 0;
            for (int b = 0; b < snap.BranchPaths.Count; b++)
                for (int i = 0; i < snap.BranchCounts[b]; i++)
                {
                    var f = snap.Frames[idx++];
                    f.Transform(res.Placement);
                    placedTree.Append(new GH_Plane(f), snap.BranchPaths[b]);
                }
            DA.SetDataTree(1, placedTree);

            // Trajectory angles are stored in radians and converted only here, which is why
            // useDegrees needs no new run.
            var trajTree = new GH_Structure<GH_Number>();
            // One branch per frame, as downstream Px-JointTst etc. expect.
            for (int i = 0; i < res.Trajectory.Count; i++)
            {
                var path = new GH_Path(i);
                foreach (double ang in res.Trajectory[i])
                    trajTree.Append(new GH_Number(useDegrees ? ang * 180.0 / Math.PI : ang), path);
            }
            DA.SetDataTree(2, trajTree);

            DA.SetData(3, res.BestScore);
            DA.SetData(4, res.FeasibleFraction);
            DA.SetData(5, res.Report);
            // EffectiveTool is null for a tool-less run, in which case this output carries no
            // ToolData.
            DA.SetData(7, res.EffectiveTool!);

            // Frame status tree: same shape as the trajectory tree (one branch per frame).
            var statusTree = new GH_Structure<GH_Integer>();
            // Branch i holds the single status code of frame i, matching the trajectory tree's
            // paths.
            for (int i = 0; i < res.FrameStatus.Count; i++)
                statusTree.Append(new GH_Integer(res.FrameStatus[i]), new GH_Path(i));
            DA.SetDataTree(6, statusTree);
        }

        // ---------------------------------------------------------------- button

        private void OnButtonClicked()
        {
            // A click during a run only requests cancellation; the worker still finishes through
            // its finally block and publishes a best-so-far or failure bundle.
            if (_running) { _cts?.Cancel(); return; }
            // Start ONLY from a solved snapshot — a click before the first solve is possible.
            var snap = _snapshot;
            // _snapshot is null until a solve with urdfPath and at least one frame has completed.
            if (snap is null || snap.Frames.Count == 0)
            {
                RhinoApp.WriteLine("Px-PlacePart: wire urdfPath and frames, let the component "
                    + "solve once, then click Optimize.");
                return;
            }

            // A new token source per run, so cancelling one run cannot affect the next.
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _running = true;
            _progressText = "starting…";
            // Preview state is reset before the worker starts, so boxes from a previous run are
            // not drawn.
            _showTrials = snap.ShowTrials;
            _latestTrial = null;
            _previewBestValid = false;
            var pm = snap.PartMesh;
            // Without a part mesh, the preview box is the bounding box of the frame origins, in
            // the same unplaced coordinates the candidate transforms apply to.
            var b = pm != null
                ? pm.GetBoundingBox(false)
                : new BoundingBox(snap.Frames.Select(f => f.Origin));
            _partBoxCorners = b.GetCorners();
            UpdateMessageFromWorker(_progressText);

            // The task captures snap and ct, not the fields, so a new solve or a second run does
            // not change what this job reads.
            _task = Task.Run(() =>
            {
                ResultBundle? result = null;
                try
                {
                    result = RunSearch(snap, ct);
                }
                catch (Exception ex)
                {
                    // Any exception, including the cancellation thrown when no evaluation
                    // finished, becomes a bundle with the run's fingerprint. SolveInstance then
                    // shows "Search failed: …" instead of a stale-input warning.
                    result = new ResultBundle
                    {
                        Fingerprint = snap.Fingerprint,
                        Report = "Search failed: " + ex.Message,
                        Placement = Transform.Identity,
                    };
                    result.Warnings.Add("Search failed: " + ex.Message);
                }
                finally
                {
                    // _result is set before _running is cleared, so a solve that sees the run
                    // finished also sees its result. The UI-thread callback then schedules a new
                    // solution so SolveInstance emits it.
                    _result = result;
                    _running = false;
                    _latestTrial = null;
                    _previewBestValid = false;
                    RhinoApp.InvokeOnUiThread(() =>
                    {
                        var doc = OnPingDocument();
                        doc?.ScheduleSolution(1, d => ExpireSolution(false));
                        RhinoDoc.ActiveDoc?.Views.Redraw();
                    });
                }
            }, ct);
        }

        // -------------------------------------------------------- worker path

        private ResultBundle RunSearch(InputSnapshot snap, CancellationToken ct)
        {
            // Measures the whole run, URDF parsing included, for the "Total wall time" line.
            var sw = Stopwatch.StartNew();
            var res = new ResultBundle { Fingerprint = snap.Fingerprint };

            // Parsed fresh on each run, because LockJoint below changes this chain object.
            var chain = URDFParser.Parse(snap.UrdfPath);
            if (chain.DOF == 0) throw new InvalidOperationException("URDF has 0 active DOF.");

            // LockJoints — hold joints at fixed angles without touching the URDF file.
            // Locked joints leave the reach vector but stay in the collision model.
            var appliedLocks = new List<(string name, double deg)>();
            // Filled by LockJoint with the reason a lock was refused and used in the warning.
            string why = null;
            foreach (var spec in snap.LockJoints)
            {
                if (string.IsNullOrWhiteSpace(spec)) continue;
                // "gripper=0" gives name "gripper" and 0°. An entry without '=' keeps deg = 0 and
                // so locks at 0°. The angle uses the invariant culture, so "12.5" parses on every
                // system locale and "wrist=abc" is skipped with a warning.
                var parts = spec.Split('=');
                string name = parts[0].Trim();
                double deg = 0;
                if (parts.Length > 1 && !double.TryParse(parts[1].Trim(),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out deg))
                { res.Warnings.Add($"lockJoints entry '{spec}': cannot parse angle — entry ignored."); continue; }
                // LockJoint takes radians; the degree value is kept in appliedLocks for the notes
                // and the report.
                if (chain.LockJoint(name, deg * Math.PI / 180.0, ref why))
                    appliedLocks.Add((name, deg));
                else
                {
                    // A spelling hint is offered only when no joint has that exact name; fixed
                    // joints are excluded from the hint candidates.
                    string hint = chain.AllJoints.Any(j => j.Name == name)
                        ? null
                        : ClosestName(name, chain.AllJoints.Where(j => j.Type != "fixed").Select(j => j.Name));
                    res.Warnings.Add($"lockJoints '{spec}': {why}" + (hint != null ? $" Did you mean '{hint}'?" : ""));
                }
            }
            // Checked again because locking can remove the remaining active joints.
            if (chain.DOF == 0) throw new InvalidOperationException("All joints locked — 0 DOF left.");

            // If the chain's last ACTIVE joint looks like an end-effector actuator
            // (a heuristic name match), say so.
            var lastActive = chain.ActiveJoints[chain.ActiveJoints.Count - 1].Name;
            // GripperLike expects lower-case text, hence the ToLowerInvariant.
            if (GripperLike(lastActive.ToLowerInvariant()))
                res.Warnings.Add($"The last joint in the arm chain, '{lastActive}', looks like a gripper. The solver will " +
                    $"treat it as a real axis and swing it around to help reach frames, which is almost certainly not what " +
                    $"you want. Add a lockJoints entry '{lastActive}=0' to hold it closed. Until then, treat these placement " +
                    $"results as advisory.");
            foreach (var (ln, deg) in appliedLocks)
                res.Notes.Add($"Joint '{ln}' held at {deg:F1}° for this run (your URDF file is unchanged).");

            // HullLinks: check the override list against the chain up-front. A typo is a
            // Warning, not a silent failure.
            var hullLinks = new List<string>();
            foreach (var raw in snap.HullLinks)
            {
                // Null and blank entries are skipped; names are compared exactly after trimming.
                string n = raw?.Trim();
                if (string.IsNullOrEmpty(n)) continue;
                // An unknown link produces a warning with the closest name and the full list of
                // links, and is left out of the hull list.
                if (!chain.Links.ContainsKey(n))
                {
                    string hint = ClosestName(n, chain.Links.Keys);
                    res.Warnings.Add($"hullLinks '{n}': no such link — entry ignored. "
                                   + (hint != null ? $"Did you mean '{hint}'? " : "")
                                   + $"Valid links: {string.Join(", ", chain.Links.Keys)}");
                    continue;
                }
                // Duplicates are dropped so a link listed twice is hulled once.
                if (!hullLinks.Contains(n)) hullLinks.Add(n);
                var link = chain.Links[n];
                // Overriding declared collision primitives is noted; a link with nothing
                // to hull keeps its primitives.
                bool hadPrimitives = link.CollisionPrimitives != null && link.CollisionPrimitives.Count > 0;
                if (hadPrimitives)
                {
                    bool hasGeom = (link.CollisionGeometry?.Count ?? 0) > 0 || (link.Visuals?.Count ?? 0) > 0;
                    if (hasGeom) res.Notes.Add($"hullLinks '{n}': overrides {link.CollisionPrimitives.Count} URDF collision primitive(s) with the mesh convex hull (explicit opt-out).");
                    else res.Warnings.Add($"hullLinks '{n}': declares collision primitives but has no mesh geometry to hull — the primitives stay in effect.");
                }
            }

            // Fewer than 6 DOF: IK is position-only.
            if (chain.DOF < 6)
                res.Warnings.Add($"DOF={chain.DOF} < 6: IK is position-only — frame orientations cannot be enforced; "
                                  + "feasibility reflects position reachability + collision only.");

            // TCP: explicit ToolData wins; else derive from a wired tip point/plane and
            // the joint state it was picked at.
            res.EffectiveTool = snap.Tool;
            // Stays null unless the tool is derived from tcpPoint/tcpPlane; the report appends it
            // after the tool description.
            string derivDesc = null;   // context line for the report (jointState, poses)
            // Precedence: explicit ToolData, then tcpPlane, then tcpPoint. A derived tool uses the
            // joint state of the chain after locking.
            if (snap.HasTcpPoint || snap.HasTcpPlane)
            {
                if (snap.Tool != null)
                    res.Warnings.Add("Both 'tool' and tcpPoint/tcpPlane are wired — the explicit ToolData wins; the derived path is ignored.");
                else
                {
                    // The state is fitted to the post-lock DOF: extra values are dropped and
                    // missing ones are padded with zeros. On a 5-DOF chain [a, b, c] becomes [a,
                    // b, c, 0, 0].
                    var state = new List<double>(snap.TcpJointStateRad);
                    if (state.Count > chain.DOF) { res.Warnings.Add($"tcpJointState has {state.Count} values but the (post-lock) chain has DOF={chain.DOF} — extra values ignored. The state must be in ACTIVE-joint order of the locked chain."); state = state.Take(chain.DOF).ToList(); }
                    while (state.Count < chain.DOF) state.Add(0);
                    // Degree text of the fitted state, for the derivation line in the report.
                    string stDeg = "[" + string.Join(", ", state.Select(v => (v * 180.0 / Math.PI).ToString("F1"))) + "]°";
                    // The plane wins over the point because it also carries the tool's approach
                    // direction.
                    if (snap.HasTcpPlane)
                    {
                        if (snap.HasTcpPoint) res.Notes.Add("Both tcpPlane and tcpPoint wired — tcpPlane wins (it carries orientation).");
                        res.EffectiveTool = ToolData.FromTipPlane(chain, state, snap.TcpPlane, "tcpPlane");
                        derivDesc = $"derived from tcpPlane at ({snap.TcpPlane.Origin.X:F1}, {snap.TcpPlane.Origin.Y:F1}, {snap.TcpPlane.Origin.Z:F1}), approach ({snap.TcpPlane.ZAxis.X:F2}, {snap.TcpPlane.ZAxis.Y:F2}, {snap.TcpPlane.ZAxis.Z:F2}), jointState {stDeg}";
                    }
                    else
                    {
                        res.EffectiveTool = ToolData.FromTipPoint(chain, state, snap.TcpPoint, "tcpPoint");
                        derivDesc = $"derived from tcpPoint ({snap.TcpPoint.X:F1}, {snap.TcpPoint.Y:F1}, {snap.TcpPoint.Z:F1}) "
                                  + $"at jointState {stDeg}";
                        // Only chains with at least six DOF get this warning, since below six the
                        // IK is position-only and orientation is not enforced.
                        if (chain.DOF >= 6)
                            res.Warnings.Add($"tcpPoint on a {chain.DOF}-DOF chain: the derived TCP orientation defaults to "
                                           + "FLANGE IDENTITY — the solver will treat the flange Z as the tool approach axis. "
                                           + "Side-mounted or angled tools WILL be misoriented (extruder sweeping sideways). "
                                           + "Supply 'tcpPlane' with Z = the physical tool approach axis.");
                    }
                    // The derived tip is valid ONLY at the jaw angle it was picked at; an
                    // unlocked gripper joint would move it.
                    var lastJoint = chain.ActiveJoints[chain.ActiveJoints.Count - 1].Name;
                    // The same gripper heuristic as above, worded for a derived tip, which is only
                    // valid at the picked jaw angle.
                    if (GripperLike(lastJoint.ToLowerInvariant()))
                        res.Warnings.Add($"tip TCP was derived on a chain whose last active joint '{lastJoint}' looks like an "
                                        + $"UNLOCKED gripper — the derived TCP is only valid at that exact jaw angle. Lock the jaw first "
                                        + $"(lockJoints '{lastJoint}=0'), then re-pick the tip.");
                }
            }
            var et = res.EffectiveTool;
            if (et != null)
            {
                var tip = et.TCPInFlange.Origin;
                // Under 1 mm from the flange origin counts as no offset, whichever way the tool
                // was supplied.
                if (tip.DistanceTo(Point3d.Origin) < 1.0)
                    // TCP ≈ flange origin usually means the tip was picked at the wrong place.
                    res.Warnings.Add("TCP offset magnitude ≈ 0 mm: the flange itself is the tool tip. "
                                   + "This is the no-tool failure mode with extra steps — the wrist body "
                                   + "will sit inside the part at every contact frame. "
                                   + "If the tip was picked at the flange origin, re-pick it at the "
                                   + "PHYSICAL tool tip.");
            }
            // A null tool means the URDF terminal frame is used as the TCP during the search.
            if (res.EffectiveTool == null)
                res.Warnings.Add("No ToolData wired: the TCP = the URDF terminal frame. If the physical working "
                               + "point (gripper/nozzle TIP) lies beyond that frame, the end-effector body extends "
                               + "PAST the contact point into the part at every frame — collision-driven "
                               + "infeasibility. For arms with factory-integrated end-effectors (RoArm, SO-ARM), "
                               + "wire the tip as 'tcpPoint' (or a mesh-less Px-TCP ToolData) — the end-effector "
                               + "geometry already lives in the URDF.");

            // Robot reach estimate.
            double reach = EstimateReach(chain);
            // TCP-scale screen: a tip implausibly far from the flange is the
            // world-space-tip mistake.
            if (res.EffectiveTool != null)
            {
                // With a reach estimate of 800 mm, any tip offset above 480 mm triggers this
                // warning.
                var tipD = res.EffectiveTool.TCPInFlange.Origin.DistanceTo(Point3d.Origin);
                if (tipD > 0.6 * reach)
                    res.Warnings.Add($"TCP offset magnitude {tipD:F0}mm is {tipD / reach:P0} of the estimated reach "
                        + $"({reach:F0}mm) — implausible for a tool tip. Likely causes: tcpPoint wired in WORLD coordinates "
                        + $"instead of the tip location, tcpJointState not matching the pose the point was picked at, "
                        + $"or a ToolData authored in the wrong frame. Check before trusting any result.");
            }

            // Search bounds: honour user intervals, else defaults relative to reach.
            double lowX  = snap.BoundsX.IsValid ? snap.BoundsX.Min : reach * 0.25;
            // Without user intervals, a reach of 800 mm gives X [200, 680], Y [-400, 400] and
            // rotation ±180°. Interval.Min/Max are the smaller and larger ends, so a reversed
            // interval still gives low ≤ high. Rotation goes to the optimiser in radians.
            double highX = snap.BoundsX.IsValid ? snap.BoundsX.Max : reach * 0.85;
            double lowY  = snap.BoundsY.IsValid ? snap.BoundsY.Min : -reach * 0.5;
            double highY = snap.BoundsY.IsValid ? snap.BoundsY.Max :  reach * 0.5;
            double rotDegLow  = snap.BoundsRotDeg.IsValid ? snap.BoundsRotDeg.Min : -180.0;
            double rotDegHigh = snap.BoundsRotDeg.IsValid ? snap.BoundsRotDeg.Max :  180.0;
            double lowRot  = rotDegLow  * Math.PI / 180.0;
            double highRot = rotDegHigh * Math.PI / 180.0;

            // The resolved stride is reused for the options and for the "Screening stride" report
            // line.
            var stride = PlacementFitnessOptions.ResolveScreeningStride(snap.Stride, snap.Frames.Count);

            // Screening options: the stride thins out the frames each search evaluation checks.
            var options = new PlacementFitnessOptions
            {
                PosToleranceMm = snap.PosTol,
                SpinFree = snap.SpinFree,
                ScreeningStride = stride,
                WPathLength = snap.Weights[0],
                WManipulability = snap.Weights[1],
                WJointLimit = snap.Weights[2],
                WWindup = snap.Weights[3],
                HullLinks = hullLinks,
                AllowToolWorkpieceContact = snap.AllowToolWorkpieceContact
            };

            // Same options, but every frame is checked (validation sweeps).
            PlacementFitnessOptions FullSweepOptions(IReadOnlyList<string> hulls) => new PlacementFitnessOptions
            {
                PosToleranceMm = snap.PosTol,
                SpinFree = snap.SpinFree,
                ScreeningStride = 1,
                WPathLength = snap.Weights[0],
                WManipulability = snap.Weights[1],
                WJointLimit = snap.Weights[2],
                WWindup = snap.Weights[3],
                HullLinks = hulls,
                AllowToolWorkpieceContact = snap.AllowToolWorkpieceContact
            };

            // The rotation axis gets half the grid divisions, with at least 4, so GridDivs 8 gives
            // an 8×8×4 coarse grid and GridDivs 5 gives 5×5×4.
            var settings = new PlacementSearchSettings
            {
                LowerBounds = new[] { lowX, lowY, lowRot },
                UpperBounds = new[] { highX, highY, highRot },
                GridDivisions = new[] { snap.GridDivs, snap.GridDivs, Math.Max(4, snap.GridDivs / 2) },
                Population = snap.Population,
                MaxGenerations = snap.Generations,
                Seed = snap.Seed
            };

            // Pivot: x=(0,0) keeps the placement's (tx,ty) meaning "where the part center goes".
            var pivot = PlacementFitnessEvaluator.ComputePivot(snap.PartMesh, snap.Frames);

            // Evaluated placements, thread-safe (worker threads).
            var screened = new ConcurrentBag<(double[] X, PlacementScore Score)>();

            // The factory builds a new evaluator whenever the optimiser asks for one, because an
            // evaluator is not thread-safe. The reporting callback records every evaluation, and
            // the progress callback updates only display state and the message.
            var report = PlacementOptimizer.Search(
                settings,
                // One evaluator per worker thread (the evaluator carries working buffers,
                // so it is not thread-safe), wrapped to report every evaluation.
                () => new TrialReportingEvaluator(new PlacementFitnessEvaluator(chain, res.EffectiveTool, snap.Frames,
                                                                 snap.PartMesh, snap.Obstacles, options),
                    (x, score) =>
                    {
                        // x is cloned so the stored candidate stays independent of later changes
                        // to the array passed in; the bag is concurrent because several evaluators
                        // can report at once.
                        screened.Add(((double[])x.Clone(), score));
                        // Building a transform and pushing a trial is skipped when the preview is
                        // off, keeping the evaluation path light.
                        if (snap.ShowTrials)
                            PushTrial(PlacementFitnessEvaluator.BuildPlacementTransform(x, pivot),
                                      score.FeasibleFraction);
                    }),
                progress =>
                {
                    // Display only — never recompute, resample, or call back into Rhino.
                    if (progress.BestX != null && snap.ShowTrials)
                    {
                        // The transform is built outside the lock so the UI thread waits only for
                        // the assignment.
                        var best = PlacementFitnessEvaluator.BuildPlacementTransform(progress.BestX, pivot);
                        lock (_previewLock) { _previewBest = best; _previewBestValid = true; }
                    }
                    // The grid stage reports the best feasible fraction; refinement reports the
                    // best score, or the best fraction while still infeasible.
                    UpdateMessageFromWorker(progress.Stage == "grid"
                        ? $"grid {progress.TotalEvaluations} evals, best ff={progress.BestScore.FeasibleFraction:P0}"
                        : $"gen {progress.Generation + 1}, best {(progress.BestScore.Feasible ? progress.BestScore.Score.ToString("F3") : "infeasible " + progress.BestScore.FeasibleFraction.ToString("P0"))}");
                },
                ct);
            // No best point means cancellation came before any evaluation; the exception becomes
            // the failure bundle in OnButtonClicked.
            if (report.BestX is null) throw new OperationCanceledException("Cancelled before any evaluation completed.");

            // The grid screens on a sample of frames, so its top candidates are near ties.
            // Validate the favourite and the best distinct candidates on every frame; keep
            // the one with the most feasible frames (ties broken by score) and stop as soon
            // as one completes the whole path.
            UpdateMessageFromWorker("validating the best candidates…");
            // Stride 1 evaluator with the same hull links: it checks every frame and is disposed
            // at the end of the block.
            using (var evaluator = new PlacementFitnessEvaluator(chain, res.EffectiveTool, snap.Frames,
                       snap.PartMesh, snap.Obstacles, FullSweepOptions(hullLinks)))
            {
                var swp = Stopwatch.StartNew();
                // The list always starts with report.BestX, so it is never empty.
                var candidates = PickValidationCandidates(report.BestX, screened, settings, ValidationCandidates);
                PlacementValidationResult? bestValidation = null;
                double[] bestPlacement = report.BestX;
                int winner = 0;
                var verdicts = new List<string>();
                double winSec = 0;   // wall time of the evaluation that won the tie-break
                // Candidate 0 always runs, because cancellation is only honoured from the second
                // candidate on, so bestValidation is set after the loop.
                for (int c = 0; c < candidates.Count; c++)
                {
                    if (c > 0 && ct.IsCancellationRequested) break;
                    var cs = Stopwatch.StartNew();
                    var val = evaluator.Validate(candidates[c]);
                    cs.Stop();
                    verdicts.Add($"   #{c + 1}{(c == 0 ? " (screening favourite)" : "")}"
                        + $" x={candidates[c][0]:F1} y={candidates[c][1]:F1} θ={candidates[c][2] * 180 / Math.PI:F1}°: "
                        + $"{val.FeasibleCount}/{snap.Frames.Count} feasible");
                    // More feasible frames wins, and the lower score only breaks ties: 190/200
                    // beats 180/200 whatever their scores, and two 190/200 results are decided by
                    // score.
                    if (bestValidation == null || val.FeasibleCount > bestValidation.FeasibleCount
                        || (val.FeasibleCount == bestValidation.FeasibleCount
                            && val.Score.Score < bestValidation.Score.Score))
                    { bestValidation = val; bestPlacement = candidates[c]; winner = c; winSec = cs.Elapsed.TotalSeconds; }
                    // A candidate feasible on every frame ends the search early; later candidates
                    // cannot beat its count.
                    if (val.FeasibleCount == snap.Frames.Count) break;
                }
                swp.Stop();

                // Hull-mode cost: one capsule-only reference sweep at the SAME placement,
                // so the report can compare times and colliding pairs.
                PlacementValidationResult? capsuleRef = null;
                TimeSpan capsuleSweep = default;
                // Runs only when hull links are in use: it repeats the validation at the chosen
                // placement with capsules only, to compare timing and colliding pairs.
                if (hullLinks.Count > 0)
                {
                    UpdateMessageFromWorker("capsule-only reference sweep…");
                    using (var capsuleEval = new PlacementFitnessEvaluator(chain, res.EffectiveTool, snap.Frames,
                               snap.PartMesh, snap.Obstacles, FullSweepOptions(Array.Empty<string>())))
                    {
                        var swCapsule = Stopwatch.StartNew();
                        capsuleRef = capsuleEval.Validate(bestPlacement);
                        swCapsule.Stop();
                        capsuleSweep = swCapsule.Elapsed;
                    }
                }

                // The stored placement comes from the full-sweep evaluator at the winning
                // candidate, not from the screening favourite.
                res.Placement = evaluator.PlacementTransform(bestPlacement);
                res.BestScore = bestValidation.Score.Score;
                // 190 feasible of 200 frames gives 0.95.
                res.FeasibleFraction = (double)bestValidation.FeasibleCount / snap.Frames.Count;
                res.Trajectory.AddRange(bestValidation.Trajectory);
                res.FrameStatus.AddRange(bestValidation.FrameStatus);
                var sb = new StringBuilder();
                sb.AppendLine($"Px-PlacePart v1 — {Path.GetFileName(snap.UrdfPath)}, DOF={chain.DOF}, {snap.Frames.Count} frames");
                if (appliedLocks.Count > 0)
                    sb.AppendLine("Locked joints (runtime, URDF untouched): " +
                        string.Join(", ", appliedLocks.Select(l => $"{l.name}={l.deg:F1}°")));
                sb.AppendLine(res.EffectiveTool == null
                    ? "Tool: NONE (flange = TCP — see warning)"
                    : $"Tool: {res.EffectiveTool}" + (derivDesc != null ? $" [{derivDesc}]" : "")
                    + $"\n      approach axis (TCP Z in flange frame): ({res.EffectiveTool.TCPInFlange.ZAxis.X:F3}, "
                    + $"{res.EffectiveTool.TCPInFlange.ZAxis.Y:F3}, {res.EffectiveTool.TCPInFlange.ZAxis.Z:F3})"
                    + (res.EffectiveTool.TCPInFlange.ZAxis.EpsilonEquals(Vector3d.ZAxis, 1e-6) ? " [= flange Z: identity orientation]" : ""));
                if (snap.AllowToolWorkpieceContact)
                    sb.AppendLine("⚠ toolContact=true (layer-by-layer mode): the tool is no longer checked against the workpiece. It is still checked against the robot and the environment, but a genuine tool-into-part crash will NOT be reported.");
                sb.AppendLine("Tool points along -frame.Z, exactly as wired. NOTE: on wall-like geometry the slicer's frame Z " +
                              "follows the MESH NORMAL rather than the up-vector, so wiring slicer frames straight in makes the " +
                              "tool point INTO the surface (painting / engraving) instead of downward (printing). " +
                              "Use Px-ProcFrames to set the direction explicitly. " +
                              $"Tool spin {(snap.SpinFree ? "FREE" : "LOCKED")}");
                sb.AppendLine($"Bounds: X [{lowX:F0},{highX:F0}]mm  Y [{lowY:F0},{highY:F0}]mm  θ [{rotDegLow:F0},{rotDegHigh:F0}]°  (reach est. {reach:F0}mm)");
                sb.AppendLine($"Search: grid {settings.GridDivisions[0]}×{settings.GridDivisions[1]}×{settings.GridDivisions[2]} " +
                              $"({report.GridDuration.TotalSeconds:F1}s) + CMA-ES {report.Generations} gens pop {settings.Population} " +
                              $"({report.CmaDuration.TotalSeconds:F1}s) = {report.TotalEvaluations} evaluations" + (report.Cancelled ? " [CANCELLED — best-so-far returned]" : ""));
                sb.AppendLine($"Best placement: x={bestPlacement[0]:F1}mm y={bestPlacement[1]:F1}mm θ={bestPlacement[2] * 180 / Math.PI:F1}°"
                    + (winner > 0 ? $"  (candidate #{winner + 1} — it validated better than the screening favourite)" : ""));
                // In auto mode the sample count is the frame count divided by the stride, rounded
                // up: 1000 frames at stride 34 gives (1000 + 33) / 34 = 30. The cap note appears
                // once (frames + 39) / 40 exceeds 30, meaning more than 1200 frames.
                sb.AppendLine($"Screening stride: {stride}" + (snap.Stride <= 0 ? $" (auto → ~{(snap.Frames.Count + stride - 1) / stride} samples" + ((snap.Frames.Count + 39) / 40 > 30 ? "; capped at 30 — the validated sparse range" : "") + ")" : " (wired)"));
                sb.AppendLine($"Screening score: {report.BestScore.Score:F3} ({report.BestScore.Info})");
                // A single verdict means the favourite was fully feasible or was the only
                // candidate, so the per-candidate list is omitted.
                sb.AppendLine(verdicts.Count == 1
                    ? "Checked on every frame: the screening favourite (fully feasible, or the only candidate)."
                    : $"Checked on every frame: the {verdicts.Count} best DISTINCT screening candidates, {swp.Elapsed.TotalSeconds:F1}s " +
                      "(the screening score samples a few frames and can mislead when " +
                      "most of a path fails):");
                if (verdicts.Count > 1) foreach (var v in verdicts) sb.AppendLine(v);
                sb.AppendLine($"Validation (all {snap.Frames.Count} frames): {bestValidation.FeasibleCount} feasible " +
                              $"({res.FeasibleFraction:P1}), {bestValidation.UnreachedCount} unreached, max posErr {bestValidation.MaxPosErrorMm:F2}mm, " +
                              $"cumulative spin {bestValidation.CumulativeSpinRad * 180 / Math.PI:F0}°");
                if (bestValidation.CollidingPairs.Count > 0)
                {
                    sb.AppendLine("Colliding pairs on infeasible frames (why frames fail):");
                    // Only the six most frequent colliding pairs are listed, most frequent first.
                    foreach (var kv in bestValidation.CollidingPairs.OrderByDescending(k => k.Value).Take(6))
                        sb.AppendLine($"   {kv.Value,4}×  {kv.Key}");
                }
                if (hullLinks.Count > 0)
                {
                    sb.AppendLine($"Hull-mode links (capsule → convex hull): {string.Join(", ", hullLinks)}");
                    // The hull time is the validation time of the winning candidate only, compared
                    // with one capsule-only sweep. Hull 1.5 s against capsule 1.0 s prints "+50.0%
                    // overhead"; capsule times of 10 ms or less print no percentage.
                    double capSec = capsuleSweep.TotalSeconds, hullSec = winSec;
                    sb.AppendLine($"Validation sweep wall clock: hull {hullSec:F2}s vs capsule-only {capSec:F2}s"
                        + (capSec > 0.01 ? $" ({(hullSec - capSec) / capSec:+0.0%;-0.0%} overhead)" : ""));
                    sb.AppendLine($"Capsule-only reference at the SAME placement: {capsuleRef.FeasibleCount}/{snap.Frames.Count} feasible " +
                                  $"({(double)capsuleRef.FeasibleCount / snap.Frames.Count:P1}), {capsuleRef.UnreachedCount} unreached");
                    if (capsuleRef.CollidingPairs.Count > 0)
                    {
                        sb.AppendLine("Capsule-only colliding pairs (compare with the hull histogram above):");
                        foreach (var kv in capsuleRef.CollidingPairs.OrderByDescending(k => k.Value).Take(6))
                            sb.AppendLine($"   {kv.Value,4}×  {kv.Key}");
                    }
                }
                sb.AppendLine($"Total wall time: {sw.Elapsed.TotalSeconds:F1}s");
                // Warnings gathered so far are copied into the report here; the infeasibility
                // warning added below is not.
                foreach (var w in res.Warnings) sb.AppendLine("⚠ " + w);
                res.Report = sb.ToString();

                // Feasible means every frame passed; otherwise the counts are repeated in a
                // warning that SolveInstance shows on each solve.
                if (!bestValidation.Score.Feasible)
                    res.Warnings.Add($"NO FULLY FEASIBLE PLACEMENT FOUND — result is best-effort " +
                        $"({res.FeasibleFraction:P1} of frames feasible, {bestValidation.UnreachedCount} unreached / " +
                        $"{bestValidation.FrameStatus.Count(s => s == 2)} colliding). " +
                        $"The playback shows the best-effort pose at every frame, including infeasible ones — filter with " +
                        $"the frameOK output. Widen bounds, relax tolerance, check tool/obstacles, or accept partial coverage consciously.");
                return res;
            }
        }

        /// <summary>
        /// Candidates for the full validation sweep: the screening favourite plus the
        /// best-scoring screened placements that are far apart from every one already
        /// picked (in translation or in rotation).
        /// </summary>
        /// <param name="favourite">Screening winner (best screening score).</param>
        /// <param name="screened">All evaluated (x, score) pairs from grid + refinement.</param>
        /// <param name="s">Search settings (for dedup distances).</param>
        /// <param name="max">Maximum candidates to validate (including the favourite).</param>
        private static List<double[]> PickValidationCandidates(double[] favourite,
            IEnumerable<(double[] X, PlacementScore Score)> screened,
            PlacementSearchSettings s, int max)
        {
            // The favourite is always first, so it becomes candidate #1 in the report.
            var picks = new List<double[]> { favourite };
            // Far-apart dedup thresholds: 5% of the search extent translation-wise,
            // 10° rotation-wise.
            double span = Math.Max(s.UpperBounds[0] - s.LowerBounds[0],
                                   s.UpperBounds[1] - s.LowerBounds[1]);
            double minMove = 0.05 * span;
            double minTurn = 10.0 * Math.PI / 180.0;

            // Sorting by score and then by coordinates gives a fixed order for equal scores, since
            // the concurrent bag returns items in no set order.
            foreach (var c in screened.OrderBy(c => c.Score.Score)
                                      .ThenBy(c => c.X[0]).ThenBy(c => c.X[1]).ThenBy(c => c.X[2]))
            {
                if (picks.Count >= max) break;
                var x = c.X;
                // A candidate is kept only if it is far from every pick already made, either moved
                // more than minMove in X/Y or turned more than 10°. A point 10 mm away but turned
                // 30° counts as distinct.
                bool distinct = picks.All(p =>
                    Math.Sqrt((p[0] - x[0]) * (p[0] - x[0]) + (p[1] - x[1]) * (p[1] - x[1])) > minMove
                    || AngleDiff(p[2], x[2]) > minTurn);
                if (distinct) picks.Add(x);
            }
            return picks;
        }

        // ---------------------------------------------------------------- helpers

        /// <summary>
        /// Gripper-joint name heuristic: a chain joint named like an end-effector
        /// actuator is almost always a gripper/jaw, not an arm axis.
        /// </summary>
        internal static bool GripperLike(string n)
            => n.Contains("jaw") || n.Contains("gripper") || n.Contains("finger") || n.Contains("hand");

        /// <summary>Shortest angular distance between two angles.</summary>
        internal static double AngleDiff(double a, double b)
        { double d = Math.Abs(a - b) % (2.0 * Math.PI); return d > Math.PI ? 2.0 * Math.PI - d : d; }

        /// <summary>
        /// Robot reach estimate, used for the default search bounds and the
        /// TCP-scale warning.
        /// </summary>
        private static double EstimateReach(RobotChain chain)
        {
            // The same estimate sets the default bounds and the 60% tip-offset warning.
            return ReachEstimate.FlangeRadialMm(chain);
        }

        // Live-preview: displays the candidate placement currently being tried.
        private void PushTrial(Transform t, double feasibleFraction)
        {
            // The ghost is always replaced, even when the redraw is throttled, so the next redraw
            // shows the newest trial.
            _latestTrial = new TrialGhost { T = t, FeasibleFraction = feasibleFraction };
            long now = DateTime.UtcNow.Ticks;
            long last = Interlocked.Read(ref _lastRedrawTicks);
            // One tick is 100 ns, so 1,000,000 ticks is 100 ms, allowing at most about ten redraw
            // requests per second.
            if (now - last <= 1_000_000L) return;                         // ~10 Hz cap
            // When several threads pass the time check together, only the one whose
            // compare-exchange succeeds asks for a redraw.
            if (Interlocked.CompareExchange(ref _lastRedrawTicks, now, last) != last) return;
            RhinoApp.InvokeOnUiThread(() => RhinoDoc.ActiveDoc?.Views.Redraw());
        }

        // Preview of the trial and best-so-far placements while the search runs.
        public override bool IsPreviewCapable => true;
        /// <summary>
        /// The box is widened to include the trial and best-so-far boxes; otherwise the viewport
        /// could clip boxes drawn away from the component's own geometry.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                var b = base.ClippingBox;
                if (_running && _showTrials && _partBoxCorners != null)
                {
                    var g1 = _latestTrial?.T;
                    Transform? g2;
                    // Read under the same lock the worker writes with, so the transform and its
                    // valid flag belong together.
                    lock (_previewLock) g2 = _previewBestValid ? (Transform?)_previewBest : null;
                    foreach (var gOpt in new[] { g1, g2 })
                    {
                        if (!(gOpt is Transform g)) continue;
                        foreach (var p in _partBoxCorners) { var q = p; q.Transform(g); b.Union(q); }
                    }
                }
                return b;
            }
        }

        /// <summary>
        /// Draws nothing extra unless a run is active with showTrials on; both boxes share the
        /// corner set captured at the start of the run.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            base.DrawViewportWires(args);
            if (!_running || !_showTrials || _partBoxCorners is null) return;
            var trial = _latestTrial;
            if (trial != null)
            {
                // The fraction is clamped to [0, 1] before the colour is picked. 0.25 gives (255,
                // 127, 40), orange; 0.5 gives (255, 255, 40), yellow; 0.75 gives (127, 255, 40);
                // 1.0 gives (0, 255, 40), green.
                double ff = Math.Max(0.0, Math.Min(1.0, trial.FeasibleFraction));
                Color c = ff < 0.5
                    ? Color.FromArgb(220, 255, (int)(255 * ff * 2.0), 40)       // red → yellow
                    : Color.FromArgb(220, (int)(255 * (1.0 - ff) * 2.0), 255, 40); // yellow → green
                DrawBox(args, trial.T, c, 2);
            }
            Transform? best;
            lock (_previewLock) best = _previewBestValid ? (Transform?)_previewBest : null;
            if (best is Transform bestT)
                DrawBox(args, bestT, Color.FromArgb(255, 0, 220, 80), 3);
        }

        private void DrawBox(IGH_PreviewArgs args, Transform t, Color color, int thickness)
        {
            var pts = new Point3d[8];
            // The edge list assumes the BoundingBox.GetCorners order: corners 0–3 form the bottom
            // ring, 4–7 the top ring, and i joins i + 4 vertically.
            for (int i = 0; i < 8; i++) { pts[i] = _partBoxCorners![i]; pts[i].Transform(t); }
            foreach (var e in new[] { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 },
                                      new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 },
                                      new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } })
                args.Display.DrawLine(pts[e[0]], pts[e[1]], color, thickness);
        }

        /// <summary>
        /// The field is set at once on the calling thread so a solve can show it. Message itself is
        /// set on the UI thread, followed by a canvas redraw.
        /// </summary>
        private void UpdateMessageFromWorker(string text)
        {
            _progressText = text;
            RhinoApp.InvokeOnUiThread(() =>
            {
                Message = text;
                OnDisplayExpired(true);
            });
        }

        // Tiny Levenshtein for "did you mean 'joint_2'?" — candidates are short, cost is nil.
        private static string ClosestName(string input, IEnumerable<string> candidates)
        {
            // Case-insensitive nearest name. It is accepted only within max(2, length / 2) edits:
            // "joint2" against "joint_2" is 1 edit and is suggested, while a 4-letter input allows
            // at most 2 edits.
            string best = null;
            int bestDist = int.MaxValue;
            foreach (var c in candidates)
            {
                int d = EditDistance(input.ToLowerInvariant(), c.ToLowerInvariant());
                if (d < bestDist) { bestDist = d; best = c; }
            }
            return (best != null && bestDist <= Math.Max(2, input.Length / 2)) ? best : null;
        }

        private static int EditDistance(string a, string b)
        {
            // Two rolling rows of the edit-distance table instead of the full matrix; memory grows
            // only with the length of b.
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = (a[i - 1] == b[j - 1]) ? 0 : 1;
                    // The minimum of deletion, insertion and substitution (free when the
                    // characters match); "kitten" to "sitting" gives 3.
                    cur[j] = Math.Min(Math.Min(prev[j] + 1, cur[j - 1] + 1), prev[j - 1] + cost);
                }
                (prev, cur) = (cur, prev);
            }
            // After the final swap the last computed row is in prev.
            return prev[b.Length];
        }

        /// <summary>
        /// Builds a text key from every input that changes the result. Coordinates are rounded (F2
        /// for positions, F4 for axes), so changes below those steps do not stale a result.
        /// ShowTrials and useDegrees are left out, so toggling them keeps the current result.
        /// </summary>
        private static string ComputeFingerprint(InputSnapshot s)
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(s.UrdfPath).Append('|').Append(s.Frames.Count);
            if (s.Frames.Count > 0)
            {
                var first = s.Frames[0].Origin;
                var last = s.Frames[s.Frames.Count - 1].Origin;
                sb.Append($"|{first.X:F2},{first.Y:F2},{first.Z:F2}|{last.X:F2},{last.Y:F2},{last.Z:F2}");
            }
            foreach (var f in s.Frames)   // every frame, with its orientation
                sb.Append($"|{f.Origin.X:F2},{f.Origin.Y:F2},{f.Origin.Z:F2};{f.XAxis.X:F4},{f.XAxis.Y:F4},{f.XAxis.Z:F4};{f.YAxis.X:F4},{f.YAxis.Y:F4},{f.YAxis.Z:F4}");
            // Meshes enter as a vertex count plus a vertex hash, so moving vertices changes the
            // fingerprint even when the count stays the same.
            sb.Append('|').Append(s.PartMesh?.Vertices.Count ?? 0).Append('#').Append(s.PartMesh == null ? 0 : Helpers.CollisionHelper.VertexHash(s.PartMesh));
            sb.Append('|').Append(s.Obstacles.Count);
            foreach (var m in s.Obstacles) sb.Append(',').Append(m?.Vertices.Count ?? 0).Append('#').Append(m == null ? 0 : Helpers.CollisionHelper.VertexHash(m));
            sb.Append('|').Append(s.Tool?.ToString() ?? "notool");
            sb.Append($"|{s.PosTol}|{s.SpinFree}|{s.Stride}|{s.GridDivs}|{s.Population}|{s.Generations}|{s.Seed}");
            sb.Append('|').Append(string.Join(";", s.LockJoints));
            sb.Append('|').Append(string.Join(";", s.HullLinks));
            sb.Append('|').Append(s.AllowToolWorkpieceContact);     // layer-by-layer mode changes the verdict
            // The joint state is included only together with the point or the plane it belongs to.
            if (s.HasTcpPoint) sb.Append($"|tip=({s.TcpPoint.X:F2},{s.TcpPoint.Y:F2},{s.TcpPoint.Z:F2})@[" +
                string.Join(",", s.TcpJointStateRad.Select(v => v.ToString("F4"))) + "]");
            if (s.HasTcpPlane) sb.Append($"|tipPln=({s.TcpPlane.Origin.X:F2},{s.TcpPlane.Origin.Y:F2},{s.TcpPlane.Origin.Z:F2};{s.TcpPlane.ZAxis.X:F3},{s.TcpPlane.ZAxis.Y:F3},{s.TcpPlane.ZAxis.Z:F3})");
            sb.Append('|').Append(string.Join(",", s.Weights));
            // Unset intervals give their own fixed text, so switching from the default bounds to
            // wired bounds changes the key.
            sb.Append($"|{s.BoundsX}|{s.BoundsY}|{s.BoundsRotDeg}");
            return sb.ToString();
        }

        /// <summary>
        /// Cancelling here makes the worker stop at its next cancellation check when the component
        /// is deleted.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _cts?.Cancel();
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Draws the 24×24 icon on each request: a reach circle, a solid part box and a dotted
        /// shifted copy with a short line pointing into the solid box.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                var bmp = new Bitmap(24, 24);
                using var g = Graphics.FromImage(bmp);
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(System.Drawing.Color.Transparent);
                var arm = System.Drawing.Color.FromArgb(255, 120, 130, 150);  // arm reach envelope (circle)
                var part = System.Drawing.Color.FromArgb(255, 255, 120, 80);  // part bound (box)
                using var pArm = new Pen(arm, 1.6f);
                g.DrawEllipse(pArm, 2, 2, 20, 20);                                  // robot reach circle
                using var pPart = new Pen(part, 2.0f);
                g.DrawRectangle(pPart, 12, 10, 7, 7);                               // part solid box
                using var pGhost = new Pen(arm, 1.2f) { DashStyle = DashStyle.Dot };
                g.DrawRectangle(pGhost, 4, 5, 7, 7);                                // ghost equivalent
                g.DrawLine(pGhost, 11, 9, 13, 11);                                  // arrow into the solid
                return bmp;
            }
        }
    }
}
