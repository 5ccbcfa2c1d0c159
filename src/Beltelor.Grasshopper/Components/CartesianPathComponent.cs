/*
 * Turns a Grasshopper path of curves, planes or points into a joint trajectory for a robot chain
 * parsed from a URDF file, with optional collision checks against obstacles, a workpiece and the
 * tool. SolveInstance reads every input and converts each path item into a solver target plane,
 * keeping the input's branches. It then either solves the targets in order with IK, seeding each
 * from the last good result and adding interpolated travel moves between branches, or, when
 * 'configs' holds data, passes control to SolveHandoff, which replays those configs and
 * cross-checks them. The collision scene is cached in two instance fields shared by SolveInstance
 * and the lifecycle overrides. Frames come in through ToSolverTarget and go out through
 * ToToolpathFrame, so the solver's own frame convention never reaches an output.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Data;
using Rhino.Geometry;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Beltelor.Collision;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    /// <summary>
    /// Both solve modes write the same outputs: index 0 trajectory, 1 tcpPoints, 2 firstConfig, 3
    /// lastConfig, 5 collisionPairs and 6 frames are set by number, and 'log' is set by name. A
    /// change to the output order in RegisterOutputParams must be matched in both methods.
    /// </summary>
    public class CartesianPathComponent : GH_Component
    {
        /// <summary>
        /// The collision scene kept between solves, with the fingerprint it was built from.
        /// GetOrBuildScene and ReleaseScene receive both fields by reference, so those helper calls
        /// are the only place the pair is replaced or cleared.
        /// </summary>
        private CollisionScene? _cachedScene = null;
        private string? _cachedFingerprint = null;
        /// <summary>
        /// These hold the indices that pManager returned when each optional input was registered.
        /// SolveInstance reads those inputs only through these fields, so the fields are meaningful
        /// only after RegisterInputParams has run.
        /// </summary>
        private int _lockJointsIdx, _hullLinksIdx;
        private int _obsIdx, _togIdx, _workpieceIdx, _toolContactIdx, _frameOkIdx;
        private int _toolAxisIdx, _refMeshIdx;
        private int _rotWeightIdx, _retractDistIdx;
        private int _configsIdx;
        /// <summary>
        /// This field is static, so the bitmap is built once and then shared by every instance of
        /// the component on the canvas.
        /// </summary>
        private static System.Drawing.Bitmap? _cachedIcon = null;

        // Release the scene when the component is deleted rather than leaving its disposal
        // to the GC finalizer.
        public override void RemovedFromDocument(GH_Document document)
        {
            CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        // Release the scene on the caller's thread when the document is loaded into the canvas;
        // it is rebuilt on the next solve.
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Other context changes leave the cached scene in place.
            if (context == GH_DocumentContext.Loaded)
                CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.DocumentContextChanged(document, context);
        }

        /// <summary>
        /// The strings are the component's name, nickname, description, tab and panel, in that
        /// order.
        /// </summary>
        public CartesianPathComponent()
            : base("Beltelor Cartesian Path Follower", "Px-CartPath",
                   "Turns a toolpath into robot motion: give it a robot, a path and a tool, and it works out " +
                   "the joint angles that follow that path.\n\n" +
                   "MINIMUM: urdfPath, path, tool, run. Add obstacles + collisionOn to check for crashes.\n\n" +
                   "For travel moves rather than an exact route, use Px-RRT.\n" +
                   "Six inputs (configs, frameOK, lockJoints, hullLinks, workpiece, toolContact) are only for " +
                   "replaying a Px-PlacePart result — each says so.",
                   "Beltelor", "Planning")
        {
        }

        /// <summary>
        /// The first seven inputs sit at fixed indices 0–6, and SolveInstance reads them by those
        /// literal numbers. Every input added after them keeps its index in a field, so only the
        /// first seven depend on their exact position.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath", "Path to .urdf file", GH_ParamAccess.item);
            pManager.AddGenericParameter("path", "path", "Cartesian path for the TCP to follow.\nAccepts a List or Tree of Curves, Planes, or Points.\nIf a Tree is provided, Retract-Travel-Approach moves are automatically injected between branches.\n\nPlanes are read as TOOLPATH frames, the way Px-ProcFrames, Px-PlacePart and the slicers write them: the tool points along −Z, so Z points away from the surface.", GH_ParamAccess.tree);
            pManager.AddIntegerParameter("subdivisions", "subdivisions", "Number of sample points when input is a Curve (default 50).\nIgnored when input is already Planes/Points.", GH_ParamAccess.item, 50);
            pManager.AddGenericParameter("tool", "tool", "ToolData from Px-TCP — defines the TCP offset from the flange", GH_ParamAccess.item);
            pManager.AddNumberParameter("seedAngles", "seedAngles", "Starting joint configuration (radians or degrees).\nEach subsequent IK uses the previous solution as seed for continuity.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("useDegrees", "useDegrees", "True if seed / output angles are in degrees", GH_ParamAccess.item, true);
            pManager.AddBooleanParameter("run", "run", "Toggle to run the path solver", GH_ParamAccess.item, false);
            // These literals refer to the tool and seedAngles inputs added above. The other inputs
            // among the first seven are left required, although those given a default still supply
            // that default when nothing is wired.
            pManager[3].Optional = true;   // tool
            pManager[4].Optional = true;   // seedAngles

            // A return value of Add*Parameter is the new input's index, and it is stored so the
            // input can be read back by field.
            _obsIdx = pManager.AddMeshParameter("obstacles", "obstacles", "Environment obstacle meshes for collision checking (convex hull per mesh)", GH_ParamAccess.list);
            _togIdx = pManager.AddBooleanParameter("collisionOn", "collisionOn", "Enable collision detection (default: off — no performance cost when disabled)", GH_ParamAccess.item, false);
            pManager[_obsIdx].Optional = true;
            pManager[_togIdx].Optional = true;

            _toolAxisIdx = pManager.AddVectorParameter("toolAxis", "toolAxis", "ONLY USED WHEN 'path' IS CURVES OR POINTS. Planes already carry their own direction: the tool points along their −Z.\n\nWhich way the tool points (default 0,0,-1 = straight down). To set direction properly, use Px-ProcFrames and feed planes in instead.", GH_ParamAccess.item, new Vector3d(0, 0, -1));
            _refMeshIdx  = pManager.AddMeshParameter  ("refMesh",  "refMesh",  "ONLY USED WHEN 'path' IS CURVES OR POINTS. Planes keep their own direction (tool along −Z).\n\nOptional surface to follow: the tool is angled to meet this surface square-on at each point, overriding toolAxis. For conformal / non-planar printing.", GH_ParamAccess.item);
            pManager[_toolAxisIdx].Optional = true;
            pManager[_refMeshIdx].Optional  = true;

            _rotWeightIdx = pManager.AddNumberParameter("rotWeight", "rotWeight", 
                "Orientation weight for the IK solver (default 50).\n" +
                "Controls how much the solver prioritizes matching frame orientation vs position.\n" +
                "Low (1–50) = position-priority (best for printing/milling).\n" +
                "High (500) = full orientation matching (same as Px-IKSolve).\n" +
                "For 3D printing, keep low — you care about nozzle position, not exact XY rotation.",
                GH_ParamAccess.item, 50.0);
            pManager[_rotWeightIdx].Optional = true;
            _retractDistIdx = pManager.AddNumberParameter("retractDist", "retractDist", "Distance (mm) to retract along tool axis between disconnected paths in a DataTree (default 5.0).", GH_ParamAccess.item, 5.0);
            pManager[_retractDistIdx].Optional = true;
            // This input is read as a tree. Each branch is expected to hold one joint config with
            // exactly as many values as the chain has active joints, which SolveHandoff enforces.
            _configsIdx = pManager.AddNumberParameter("configs", "configs", "PX-PLACEPART HANDOFF ONLY — leave empty for an ordinary job.\n\n" +
                "Px-PlacePart's joint trajectory, replayed instead of solved again. Wire its 'placedFrames' into path and 'trajectory' here; counts must match exactly.\n\n" +
                "Wire the SAME tool Px-PlacePart used, or the tool outputs and travel moves are computed at the flange instead of the tip.", GH_ParamAccess.tree);
            pManager[_configsIdx].Optional = true;

            // Parameters that only make sense for a Px-PlacePart handoff. Wiring them by hand for an
            // ordinary path job has caused more confusion than help, so they say so up front.
            _workpieceIdx = pManager.AddMeshParameter("workpiece", "workpiece", "The part you are working on, in the position it will actually occupy.\n\nWire it HERE, not into 'obstacles' — only this input can be excused by 'toolContact'.\n\nReplaying Px-PlacePart? Apply its 'placement' transform to the mesh first.", GH_ParamAccess.item);
            _toolContactIdx = pManager.AddBooleanParameter("toolContact", "toolContact", "Turn ON for layer-by-layer printing (default off).\n\nA printing path is checked against the FINISHED part, so below the top layer the tool sits in material that has not been printed yet — reported as a collision at nearly every waypoint. This excuses just the tool-against-workpiece pair.\n\n⚠ A genuine tool-into-part crash will NOT be reported.\nReplaying Px-PlacePart? Set this the same way in both.", GH_ParamAccess.item, false);
            _frameOkIdx = pManager.AddIntegerParameter("frameOK", "frameOK", "PX-PLACEPART HANDOFF ONLY — leave empty for an ordinary job.\n\nPx-PlacePart's 'frameOK' output, so the two agree on which frames were reachable. Without it, a partly-reachable placement is reported here as a contradiction.", GH_ParamAccess.tree);
            pManager[_workpieceIdx].Optional = true;
            pManager[_toolContactIdx].Optional = true;
            pManager[_frameOkIdx].Optional = true;
            _lockJointsIdx = pManager.AddTextParameter("lockJoints", "lockJoints", "Hold a joint at a fixed angle for this run: 'gripper=0' (degrees).\n\nUseful when the URDF puts a gripper on the arm chain and you do not want the solver swinging it around.\n\nReplaying Px-PlacePart? This MUST MATCH the lockJoints used there, or the wrong joints get driven.", GH_ParamAccess.list);
            pManager[_lockJointsIdx].Optional = true;
            _hullLinksIdx = pManager.AddTextParameter("hullLinks", "hullLinks", "Robot links to collide using their true shape instead of a fitted capsule.\n\nCapsules are fast but bulge around short links, reporting collisions that are not really there. True shapes are accurate but slower.\n\nReplaying Px-PlacePart? This MUST MATCH the hullLinks used there.", GH_ParamAccess.list);
            pManager[_hullLinksIdx].Optional = true;
        }

        /// <summary>
        /// The registration order fixes the output indices that both solve paths write to:
        /// trajectory 0, tcpPoints 1, firstConfig 2, lastConfig 3, log 4, collisionPairs 5 and
        /// frames 6.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("trajectory", "trajectory", "Dense joint trajectory — each branch is one waypoint", GH_ParamAccess.tree);
            pManager.AddPointParameter("tcpPoints", "tcpPoints", "Actual TCP positions achieved by the IK solutions", GH_ParamAccess.list);
            pManager.AddNumberParameter("firstConfig", "firstConfig", "Joint config at the first path point — wire to Px-RRT goal for approach", GH_ParamAccess.list);
            pManager.AddNumberParameter("lastConfig", "lastConfig", "Joint config at the last path point — wire to Px-RRT start for retract", GH_ParamAccess.list);
            pManager.AddTextParameter("log", "log", "Solver statistics and diagnostics", GH_ParamAccess.item);
            pManager.AddTextParameter("collisionPairs", "collisionPairs", "Collision pair names per waypoint (DataTree — one branch per waypoint).\nEmpty branch = collision-free. Shows which links/obstacles collide.", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("frames", "frames", "The frames the solver worked to, one per path waypoint, as TOOLPATH frames (tool along −Z) whatever was wired in — the same convention as Px-ProcFrames, so they can go straight into Px-ExportJSON or Px-PlacePart.", GH_ParamAccess.list);
        }

        /// <summary>
        /// The steps run in a fixed order: read the inputs and raise the wiring warnings, stop
        /// unless 'run' is true, and build the target planes. Then it parses the chain, applies
        /// joint locks, builds or reuses the scene, and either hands off or solves each waypoint.
        /// Every failure after parsing is caught by the closing handler and reported in 'log'.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var useDegrees = true;
            Vector3d toolAxis = new Vector3d(0, 0, -1);
            Mesh? refMesh = null;
            double rotWeight = 50.0;
            double retractDist = 5.0;
            // This local function reads toolAxis and refMesh when it is called, not when it is
            // declared. It therefore sees the values assigned later by the DA.GetData calls,
            // because it is only invoked inside the path-conversion loop after those reads.
            Vector3d ToolAxisFor(Point3d location)
            {
                Vector3d axis = toolAxis;
                if (refMesh != null)
                {
                    // When no closest point comes back, mp is null and the wired or default
                    // toolAxis is kept for this location.
                    var mp = refMesh.ClosestMeshPoint(location, 0);
                    if (mp is not null) axis = -refMesh.NormalAt(mp);   // into the surface, away from the material
                }
                // Unitizing keeps the plane normal at unit length, so a wired axis of (0,0,-5)
                // becomes (0,0,-1).
                axis.Unitize();
                return axis;
            }

            string urdfPath = "";
            int subdivisions = 50;
            ToolData? tool = null;
            var seedList = new List<double>();
            bool run = false;

            // The URDF path and the path tree are the only reads that abort the method. Returning
            // here leaves every output empty.
            if (!DA.GetData(0, ref urdfPath)) return;

            GH_Structure<IGH_Goo> pathTree;
            if (!DA.GetDataTree(1, out pathTree)) return;

            // When one of these reads fails, its variable keeps the default assigned above, for
            // example subdivisions stays 50 and useDegrees stays true.
            DA.GetData(2, ref subdivisions);
            tool = ToolInput.Read(this, DA, 3);
            DA.GetDataList(4, seedList);
            DA.GetData(5, ref useDegrees);
            DA.GetData(6, ref run);

            // The helper returns the obstacle list together with the on/off flag. The list may be
            // null, and the workpiece check below allows for that.
            var (obstacles, collisionOn) = CollisionHelper.ReadCollisionInputs(DA, _obsIdx, _togIdx);

            // A mesh wired to BOTH 'workpiece' and 'obstacles' is a layer-printing
            // hazard: under toolContact its pair is excused — it was registered
            // once by name, and the obstacle copy is registered again as NULL-named geometry the
            // excuse table can never match. Say so instead of silently disagreeing.
            Mesh? wp = null;
            DA.GetData(_workpieceIdx, ref wp);
            bool toolContact = false;
            DA.GetData(_toolContactIdx, ref toolContact);
            // These warnings and the ones just below are raised before the 'run' check, so they
            // appear even while the solver is toggled off.
            if (wp != null && obstacles != null)
            {
                // Identity: same vertex/face COUNTS is not enough — a same-shape part at another
                // location or rotation would slip through, so the bounds must match as well.
                var wb = wp.GetBoundingBox(true);
                // Each obstacle that matches the workpiece by vertex count, face count and both
                // bounding-box corners, within 1e-6, raises its own warning. Null entries are
                // skipped.
                for (int i = 0; i < obstacles.Count; i++)
                {
                    var m = obstacles[i];
                    if (m == null || m.Vertices.Count != wp.Vertices.Count
                                  || m.Faces.Count != wp.Faces.Count) continue;
                    var ob = m.GetBoundingBox(true);
                    // Comparing both corners catches the same mesh moved elsewhere: a copy shifted
                    // by 10 mm in X has the same counts, but its Min differs by 10, so no warning
                    // is raised.
                    if (ob.Min.DistanceTo(wb.Min) < 1e-6 && ob.Max.DistanceTo(wb.Max) < 1e-6)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"obstacles[{i}] looks identical to the wired 'workpiece' (same counts and bounds). " +
                            $"It is registered a SECOND time as an anonymous obstacle body, which 'toolContact' cannot excuse — remove it from 'obstacles'.");
                }
            }
            // toolContact can only excuse a pair that includes the workpiece body, so setting it
            // without a workpiece changes nothing in the scene.
            if (toolContact && wp == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "toolContact=true but no 'workpiece' is wired — there is no tool↔workpiece pair to excuse, so the flag had NO effect. Wire the placed part into 'workpiece' (not 'obstacles').");

            // frameOK MUST be wired to Px-PlacePart's frameOK output, NOT 'reachable'.
            // reachable is the per-frame IK-feasible mask; frameOK additionally requires collision-
            // free AND transition-feasible.
            var frameStatus = new List<int>();
            // Every branch is flattened into one list in branch order, and null items are skipped.
            // SolveHandoff uses this list only when its length equals the number of path
            // waypoints.
            if (DA.GetDataTree(_frameOkIdx, out GH_Structure<GH_Integer> frameOkTree) && frameOkTree != null)
                foreach (var b in frameOkTree.Branches)
                    foreach (var g in b) if (g != null) frameStatus.Add(g.Value);

            // A tool without a visual mesh has no collision body, so toolContact has nothing
            // to excuse. Only a remark: a mesh-less TCP-offset tool is a common, legitimate case.
            if (toolContact && tool != null && tool.VisualMesh == null)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                    "toolContact=true but the wired tool carries no visual mesh — no tool collision body " +
                    "exists, so there is nothing to excuse (and no tool-vs-anything checking at all). This is " +
                    "consistent only if Px-PlacePart also ran with a mesh-less tool.");

            // These reads happen after ToolAxisFor was declared and before it is first called, so
            // the closure picks up whatever was wired.
            DA.GetData(_toolAxisIdx, ref toolAxis);
            DA.GetData(_refMeshIdx,  ref refMesh);

            // Make sure the reference mesh carries normals before they are sampled.
            if (refMesh is not null)
            {
                // Vertex normals are computed because ToolAxisFor samples NormalAt at the closest
                // mesh point. Face normals are computed only when the mesh has none.
                refMesh.Normals.ComputeNormals();
                if (refMesh.FaceNormals.Count == 0) refMesh.FaceNormals.ComputeFaceNormals();
            }
            DA.GetData(_rotWeightIdx, ref rotWeight);
            DA.GetData(_retractDistIdx, ref retractDist);

            // Optional Px-PlacePart configs: when present, they are replayed instead of solved.
            GH_Structure<GH_Number> configsTree;
            DA.GetDataTree(_configsIdx, out configsTree);
            // Handoff mode needs at least one number in 'configs'. An empty or unwired tree keeps
            // the ordinary solve.
            bool hasConfigs = configsTree != null && configsTree.DataCount > 0;

            // Nothing is parsed or solved while 'run' is off. Only 'log' gets a value, and the
            // other outputs stay empty.
            if (!run)
            {
                DA.SetData("log", "Toggle 'run' to solve.");
                return;
            }

            // Convert path input to flat list of target planes
            var planesTree = new GH_Structure<GH_Plane>();
            // This counts only branches that produced at least one plane. It is also the count
            // reported in the log header.
            int validBranches = 0;

            // What was actually wired — reported below, because the toolAxis-default-
            // wins-silently failure was nearly invisible (curves + unwired toolAxis = every Z up).
            int curveItems = 0, planeItems = 0, pointItems = 0, sampleItems = 0;
            // Each input branch becomes one branch of planesTree under the same GH_Path, and that
            // grouping is what later decides where travel moves are inserted.
            for (int b = 0; b < pathTree.Branches.Count; b++)
            {
                var branch = pathTree.Branches[b];
                var path = pathTree.Paths[b];
                var branchPlanes = new List<Plane>();

                foreach (var goo in branch)
                {
                    // Null items are skipped. An item that casts to none of the three types is
                    // also dropped without a message and counted nowhere.
                    if (goo == null) continue;
                    Curve crv = null;
                    Plane pln = Plane.Unset;
                    Point3d pt = Point3d.Unset;

                    // The casts are tried in the order curve, plane, point, so an item that could
                    // convert to several of these is taken as a curve first.
                    if (goo.CastTo(out crv) && crv != null)
                    {
                        curveItems++;
                        // With includeEnds set, DivideByCount(n) returns n + 1 parameters, so
                        // numSegs samples include both ends. The default 50 gives
                        // DivideByCount(49) and 50 points, and a value of 0 or 1 is raised to 2,
                        // giving only the two endpoints.
                        int numSegs = Math.Max(subdivisions, 2);
                        var ts = crv.DivideByCount(numSegs - 1, true);
                        // If the curve cannot be divided, ts is null and the curve adds no planes,
                        // though it is still counted in curveItems.
                        if (ts != null)
                        {
                            foreach (var t in ts)
                            {
                                var p = crv.PointAt(t);
                                // The plane's normal is the tool axis, so the solver target's Z
                                // points along the tool, into the surface when refMesh is used.
                                branchPlanes.Add(new Plane(p, ToolAxisFor(p))); sampleItems++;
                            }
                        }
                    }
                    else if (goo.CastTo(out pln))
                    {
                        // toolpath frame in, solver target out — the single conversion point.
                        planeItems++;
                        // Wired planes keep their own orientation, and toolAxis and refMesh never
                        // affect them.
                        branchPlanes.Add(ToSolverTarget(pln));
                    }
                    else if (goo.CastTo(out pt))
                    {
                        pointItems++;
                        // A point gets the same plane construction as a curve sample, with its
                        // origin at the point and its Z along ToolAxisFor.
                        branchPlanes.Add(new Plane(pt, ToolAxisFor(pt)));
                    }
                }

                // Only non-empty branches are appended, so planesTree never holds an empty branch
                // and each branch index in the solve loop has at least one target.
                if (branchPlanes.Count > 0)
                {
                    foreach (var pl in branchPlanes) planesTree.Append(new GH_Plane(pl), path);
                    validBranches++;
                }
            }

            if (validBranches == 0)
            {
                DA.SetData("log", "No valid target planes generated from input.");
                return;
            }

            try
            {
                // Parsing sits inside the try block, so a missing or malformed file ends in the
                // catch handler below, which writes an error message and a log line.
                var chain = URDFParser.Parse(urdfPath);

                // lockJoints: hold the listed joints fixed for this run. Applied before any solve or scene.
                var lockInputs = new List<string>();
                DA.GetDataList(_lockJointsIdx, lockInputs);
                // Locks are applied to the parsed chain before DOF is read, so dof and every later
                // config length already exclude locked joints.
                var locks = JointLocks.Apply(chain, lockInputs, out var lockWarnings);
                foreach (var w in lockWarnings) AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, w);
                if (locks.Count > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Locked joints (runtime, URDF untouched): " + JointLocks.Describe(locks));

                int dof = chain.DOF;
                // Returning here leaves every output except 'log' empty.
                if (dof == 0) { DA.SetData("log", "Error: URDF has 0 active DOF."); return; }

                var seed = new List<double>();
                if (seedList != null && seedList.Count > 0)
                {
                    // Degree seeds are converted to radians, so a seed of 90 becomes π/2 ≈ 1.5708.
                    // A seed given in radians is copied unchanged.
                    if (useDegrees) foreach (var s in seedList) seed.Add(s * Math.PI / 180.0);
                    else seed.AddRange(seedList);
                }
                while (seed.Count < dof) seed.Add(0.0);

                CollisionScene? cachedScene = null;
                string? hullWarn = null;
                if (collisionOn)
                {
                    // Report unknown names in hullLinks, then build.
                    var hullRaw = new List<string>();
                    DA.GetDataList(_hullLinksIdx, hullRaw);
                    // Link names are matched case-insensitively after trimming, and blank entries
                    // are ignored. An unknown name only raises a warning, and the list is still
                    // passed on to the scene build unchanged.
                    var known = new HashSet<string>(chain.Links.Keys, StringComparer.OrdinalIgnoreCase);
                    var unknown = hullRaw.Where(h => !string.IsNullOrWhiteSpace(h) && !known.Contains(h.Trim())).ToList();
                    if (unknown.Count > 0)
                        AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                            $"hullLinks names not found in this URDF: {string.Join(", ", unknown)}. " +
                            $"Valid link names: {string.Join(", ", chain.Links.Keys)}");
                    // The scene is built or reused only when collisionOn is set. Otherwise
                    // cachedScene stays null, and every solver call below receives null in place
                    // of a scene.
                    cachedScene = CollisionHelper.GetOrBuildScene(chain, tool, obstacles, ref _cachedScene, ref _cachedFingerprint, wp, toolContact, hullRaw);
                    if (hullRaw.Where(h => !string.IsNullOrWhiteSpace(h)).Count() > 0)
                        hullWarn = "Hull-mode links (capsule → convex hull): " +
                            string.Join(", ", hullRaw.Where(h => !string.IsNullOrWhiteSpace(h)).Select(h => h.Trim()));
                }

                var trajectory = new List<double[]>();
                var tcpPoints  = new List<Point3d>();
                var collidTree = new GH_Structure<GH_String>();
                var sb = new StringBuilder();
                if (hullWarn != null) sb.AppendLine(hullWarn);
                // rotWeight is printed with no decimals, so a value of 12.5 is logged as 13 (or
                // 12, depending on rounding).
                sb.AppendLine($"Cartesian Path: {planesTree.DataCount} total targets across {validBranches} branches, {dof} DOF, rotWeight={rotWeight:F0}");
                // This text is shared by the curve and point provenance lines, so both show the
                // same axis source.
                string axisInfo = refMesh is null ? $"toolAxis=({toolAxis.X:F2},{toolAxis.Y:F2},{toolAxis.Z:F2})" : $"surface-following refMesh ({refMesh.Faces.Count} faces)";
                var provenance = new List<string>();
                if (planeItems   > 0) provenance.Add($"{planeItems} plane(s) read as toolpath frames (tool along −Z, as Px-ProcFrames and Px-PlacePart write them)");
                if (curveItems   > 0) provenance.Add($"{curveItems} curve(s) → {sampleItems} samples ({axisInfo})");
                if (pointItems   > 0) provenance.Add($"{pointItems} point(s) rebuilt ({axisInfo})");
                sb.AppendLine("Frame provenance: " + string.Join("; ", provenance));
                // refMesh and toolAxis are Pt/Curve-path controls — Planes carry their own
                // orientation, so wiring refMesh alongside plane input is a silent no-op. Say so.
                if (refMesh is not null && curveItems == 0 && pointItems == 0)
                {
                    var msg = "refMesh is wired but every path item is a Plane — refMesh never modifies plane orientations, so it was NOT applied. Wire curves/points, or drop refMesh.";
                    sb.AppendLine("⚠ " + msg);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);
                }
                if (collisionOn) sb.AppendLine(CollisionHelper.FormatSceneStats(cachedScene, obstacles, wp, toolContact));
                // The TCP offset is printed in the flange frame to one decimal, in millimetres.
                if (tool != null) sb.AppendLine($"Tool: \"{tool.Name}\" TCP=({tool.TCPInFlange.Origin.X:F1}, {tool.TCPInFlange.Origin.Y:F1}, {tool.TCPInFlange.Origin.Z:F1})mm");

                // Px-PlacePart handoff mode: one validated joint config per frame — replay
                // them instead of re-solving.
                if (hasConfigs)
                {
                    // hasWorkpiece requires a wired mesh with at least one vertex, so an empty
                    // mesh counts as no workpiece in the handoff report.
                    SolveHandoff(DA, chain, dof, tool, cachedScene, collisionOn,
                        planesTree, configsTree, useDegrees, rotWeight, retractDist,
                        curveItems, sb, wp != null && wp.Vertices.Count > 0, toolContact, frameStatus);
                    return;
                }

                // This check applies only to the ordinary solve, because handoff mode never uses
                // the seed.
                if (seed.All(s => Math.Abs(s) < 1e-6))
                    sb.AppendLine("⚠ Seed is all zeros — first IK solution may be in unexpected configuration. Provide a seed from Px-IKSolve or Px-JointTst for consistent results.");

                // totalErr adds up the TCP position error of path waypoints only. Travel waypoints
                // never add to it.
                double totalErr = 0;
                int warnings = 0;
                int collWarnings = 0;
                // The first waypoint, and every waypoint after a failure, goes through the recovery
                // solve (scene-aware when collisionOn); the rest are warm-started IK solves.
                int recoveryKicks = 0;
                bool needKick = false;
                // This copy is the seed that gets replaced as waypoints succeed. The padded seed
                // list itself stays unchanged.
                var workingSeed = new List<double>(seed);
                // lastGood stays null until some waypoint lands within 5 mm. Until then, a failure
                // keeps whatever workingSeed already held, which at the start is the padded seed.
                List<double>? lastGood = null;   // last config that reached its target
                // lastTarget records the most recent path target. It stays Unset before the first
                // one, which keeps a travel move from being attempted ahead of it.
                Plane lastTarget = Plane.Unset;
                var solvedTargets = new List<Plane>();
                // wpIndex advances for travel and path waypoints alike, so it always equals the
                // next row index in trajectory.
                int wpIndex = 0;

                for (int bIdx = 0; bIdx < planesTree.Branches.Count; bIdx++)
                {
                    var branch = planesTree.Branches[bIdx];
                    if (branch.Count == 0) continue;

                    // Between branches: retract from the last target and approach the next branch's
                    // first target, interpolating between the two solved configs in joint space.
                    if (bIdx > 0 && retractDist > 0.01 && lastTarget.IsValid)
                    {
                        // Each travel endpoint is offset by retractDist against the solver Z. For
                        // a plane input whose toolpath Z is (0,0,1), the solver Z is (0,0,-1), so
                        // with retractDist 5 the origin moves up by (0,0,5), away from the
                        // surface.
                        var retractPlane = branch[0].Value;
                        var lastRetract = lastTarget; lastRetract.Origin += lastTarget.ZAxis * -retractDist;
                        var firstRetract = retractPlane; firstRetract.Origin += retractPlane.ZAxis * -retractDist;
                        // The approach pose is seeded from the retract pose, so the two ends of
                        // the interpolation are solved as neighbours. The scene is passed only
                        // when collisionOn is set.
                        var solvedLast = CartesianPathPlanner.RecoverySolve(chain, collisionOn ? cachedScene : null, tool, lastRetract, workingSeed, rotWeight, 5.0);
                        var solvedFirst = CartesianPathPlanner.RecoverySolve(chain, collisionOn ? cachedScene : null, tool, firstRetract, solvedLast, rotWeight, 5.0);
                        // One step is taken per 5 mm of straight-line distance between the two
                        // retract points, with at least 10 steps. A 120 mm hop gives 24 steps, and
                        // a 30 mm hop gives 6, raised to 10.
                        int steps = Math.Max(10, (int)Math.Ceiling((lastRetract.Origin - firstRetract.Origin).Length / 5.0));
                        for (int step = 1; step <= steps; step++)
                        {
                            // step runs from 1 to steps, so the last interpolated config equals
                            // solvedFirst exactly. The retract config itself (t = 0) is never
                            // appended.
                            double t = (double)step / steps;
                            var iv = new double[dof];
                            // The travel is a straight line in joint space. Its TCP path is
                            // therefore generally not a straight line.
                            for (int j = 0; j < dof; j++) iv[j] = solvedLast[j] + (t * (solvedFirst[j] - solvedLast[j]));
                            trajectory.Add(iv);

                            // Travel waypoints record their TCP position but are not
                            // collision-checked here, so collidTree has no branch for their
                            // indices.
                            var fk = chain.ComputeFK(iv.ToList());
                            // Solver frame → TCP-output frame (identity for tool-less paths).
                            var ivTcp = tool != null ? tool.T0CFToTCF(fk) : fk;
                            tcpPoints.Add(ivTcp.Origin);
                            wpIndex++;
                        }
                        // The branch's first waypoint is then solved from the approach config. Any
                        // pending needKick from the previous branch still applies to it.
                        workingSeed = solvedFirst;
                    }

                    for (int ptIdx = 0; ptIdx < branch.Count; ptIdx++)
                    {
                        var target = branch[ptIdx].Value;
                        // Each target is recorded whether or not its solve succeeds. This list
                        // feeds the 'frames' output and the divisor of the average error.
                        solvedTargets.Add(target);
                        // This path matches the trajectory row index that the result is about to
                        // take.
                        var idxPath = new GH_Path(wpIndex);

                        string err = "";
                        // The very first waypoint always uses the recovery solve, but only the
                        // recovery solves after it are counted as kicks in the log.
                        bool recover = (bIdx == 0 && ptIdx == 0) || needKick;
                        if (recover && (bIdx != 0 || ptIdx != 0)) recoveryKicks++;
                        List<double> result;
                        if (recover)
                        {
                            result = CartesianPathPlanner.RecoverySolve(
                                chain, collisionOn ? cachedScene : null, tool, target, workingSeed, rotWeight, 5.0);
                        }
                        else
                        {
                            // Ordinary waypoints use a damped IK solve warm-started from the
                            // previous good config. This call never receives a scene, so
                            // collisions here are only detected afterwards.
                            result = DLSSolver.Solve(
                                chain: chain, 
                                target: target, 
                                seedAngles: workingSeed, 
                                debugLog: out err,
                                tool: tool,
                                rotWeight: rotWeight);
                        }
                        var fkPlane = chain.ComputeFK(result);
                        // Without a tool, the flange frame stands in as the TCP, so errors are
                        // measured at the flange.
                        var fkTcp = tool != null ? tool.T0CFToTCF(fkPlane) : fkPlane;
                        // Only position is compared. A pose with the right origin but a rotated
                        // tool counts as 0 mm error.
                        double dist = (target.Origin - fkTcp.Origin).Length;
                        totalErr += dist;

                        // Any waypoint more than 5 mm off gets its own log line and adds to the
                        // warning count. Its config is still appended to the trajectory.
                        if (dist > 5.0)
                        {
                            warnings++;
                            sb.AppendLine($"  ⚠ Waypoint {wpIndex}: {dist:F1}mm error — target=({target.Origin.X:F1},{target.Origin.Y:F1},{target.Origin.Z:F1}) achieved=({fkTcp.Origin.X:F1},{fkTcp.Origin.Y:F1},{fkTcp.Origin.Z:F1})");
                        }

                        var resultArr = result.ToArray();
                        trajectory.Add(resultArr);
                        tcpPoints.Add(fkTcp.Origin);

                        bool collided = false;
                        if (collisionOn && cachedScene != null)
                        {
                            // The check runs on the solved config whether or not that config
                            // reached its target.
                            var (ok, pairs) = CollisionHelper.CheckConfig(cachedScene, resultArr);
                            if (!ok)
                            {
                                collided = true;
                                collWarnings++;
                                // The collision tree gets either one string per colliding pair or
                                // a single "OK", under the waypoint's path.
                                foreach (var p in pairs) collidTree.Append(new GH_String(p), idxPath);
                            }
                            else
                                collidTree.Append(new GH_String("OK"), idxPath);
                        }

                        // Only successful configs become the next seed; after a miss the last
                        // good config is reused.
                        needKick = dist >= 5.0 || collided;
                        // A miss or a collision schedules a recovery solve for the next waypoint,
                        // but only a miss blocks the seed update. A waypoint that lands within 5
                        // mm and collides still becomes lastGood and the next seed.
                        if (dist < 5.0)
                        {
                            lastGood = new List<double>(result);
                            workingSeed = new List<double>(result);
                        }
                        else if (lastGood != null) workingSeed = new List<double>(lastGood);

                        // This is set even when the waypoint failed, so the retract before the
                        // next branch starts from the last path target, reached or not.
                        lastTarget = target;
                        wpIndex++;
                    }
                }

                // Convert to GH tree
                var tree = new GH_Structure<GH_Number>();
                // Each trajectory row becomes branch {i}, so travel and path waypoints share one
                // numbering, matching tcpPoints and the collision tree paths.
                for (int i = 0; i < trajectory.Count; i++)
                {
                    var pIdx = new GH_Path(i);
                    var row = trajectory[i];
                    for (int j = 0; j < row.Length; j++)
                    {
                        // Angles are converted back only at output time. Everything inside the
                        // solve stays in radians.
                        double val = useDegrees ? (row[j] * 180.0 / Math.PI) : row[j];
                        tree.Append(new GH_Number(val), pIdx);
                    }
                }

                DA.SetDataTree(0, tree);
                DA.SetDataList(1, tcpPoints);
                // The first and last rows may be travel rows. In the ordinary solve, though, they
                // always come from path waypoints, because travel is only inserted between
                // branches.
                if (trajectory.Count > 0)
                {
                    DA.SetDataList(2, trajectory[0].Select(v => useDegrees ? v * 180.0 / Math.PI : v).ToList());
                    DA.SetDataList(3, trajectory[trajectory.Count - 1].Select(v => useDegrees ? v * 180.0 / Math.PI : v).ToList());
                }

                // For example, 40 path targets with a combined error of 2 mm give 0.050 mm.
                double avgErr = solvedTargets.Count > 0 ? totalErr / solvedTargets.Count : 0;   // over the path's own waypoints, not the travel
                // This count includes interpolated travel rows, so it can exceed the number of
                // path targets.
                sb.AppendLine($"Solved: {trajectory.Count} waypoints");
                sb.AppendLine($"Avg TCP error: {avgErr:F3} mm");
                if (warnings > 0) sb.AppendLine($"⚠ {warnings} points with >5mm error");
                if (recoveryKicks > 0)
                    sb.AppendLine($"Recovery: {recoveryKicks} waypoint(s) re-solved after a failure " +
                        $"({(collisionOn ? "collision-selecting" : "pose-only — collisionOn is off")}). Best-effort, NOT a " +
                        "guarantee — if these frames come from Px-PlacePart, wire its trajectory into 'configs' for the validated handoff.");

                if (collisionOn)
                    sb.AppendLine($"Collisions: {collWarnings}/{trajectory.Count} waypoints");

                DA.SetData("log", sb.ToString());
                DA.SetDataTree(5, collidTree);
                // Hand back the frames the solver actually worked to, in TOOLPATH convention so
                // they flow straight into ExportJSON/PlacePart.
                DA.SetDataList(6, solvedTargets.Select(ToToolpathFrame).ToList());
            }
            catch (Exception ex)
            {
                // Every exception after the 'run' check, including parse, lock, scene and solver
                // failures, ends here. Any outputs already set before the throw are left in place.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData("log", "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Px-PlacePart handoff mode: the frames arrive already solved jointly with their
        /// configs, so no IK runs here — the configs are replayed verbatim, preserving PlacePart's
        /// frame↔config pairing (and thus its collision/feasibility validation). Travel segments
        /// between branches are still solved by the planner and collision-checked.
        /// </summary>
        private void SolveHandoff(
            IGH_DataAccess DA, RobotChain chain, int dof, ToolData? tool,
            CollisionScene? scene, bool collisionOn,
            GH_Structure<GH_Plane> planesTree, GH_Structure<GH_Number> configsTree,
            bool useDegrees, double rotWeight, double retractDist,
            int curveItems, StringBuilder logLines, bool hasWorkpiece, bool toolContact, List<int> frameStatus)
        {
            // This is only a warning, and the replay still continues. A mismatch in count is
            // caught by the frame-versus-config check below.
            if (curveItems > 0)
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                    "HANDOFF mode with curve path items: curves resample to a component-chosen density that cannot match PlacePart's frames — wire placedFrames instead.");

            // 1. Configs: one validated joint config per branch (one per frame).
            var configs = new List<double[]>(configsTree.Branches.Count);
            // Each config branch must carry exactly dof values. The first branch that does not
            // stops the whole replay with an error and sets no outputs.
            foreach (var branch in configsTree.Branches)
            {
                // For a 7-DOF chain fed 6-value branches, the message suggests locking 7 − 6 = 1
                // joint here.
                if (branch.Count != dof)
                {
                    // A count mismatch in either direction means the two components drive
                    // different joints, so the replayed poses would go through the WRONG joints.
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                        $"configs branch carries {branch.Count} values but this chain has {dof} active joints. " +
                        (branch.Count >= dof
                            ? "Px-PlacePart ran on a chain with MORE active joints than this one — check that both components point at the same URDF and carry the same lockJoints."
                            : $"Px-PlacePart almost certainly ran with lockJoints and this component did not: wire the " +
                              $"SAME lockJoints entries into BOTH (locking {dof - branch.Count} joint(s) here would match)."));
                    return;
                }
                // Values are converted to radians under the same useDegrees flag as the seed and
                // outputs, so configs and path angles must be given in the same unit.
                var arr = new double[dof];
                for (int j = 0; j < dof; j++)
                    arr[j] = useDegrees ? branch[j].Value * Math.PI / 180.0 : branch[j].Value;
                configs.Add(arr);
            }
            // The total number of frames across all branches must equal the number of config
            // branches. Configs are paired with frames by order, not by branch path.
            if (planesTree.DataCount != configs.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error,
                    $"HANDOFF requires one config per frame: {planesTree.DataCount} frames vs {configs.Count} " +
                    "configs. Wire Px-PlacePart 'placedFrames' → path and 'trajectory' → configs.");
                return;
            }

            // 2. Frames per branch (solver-target convention, same as loose mode).
            var frames = new List<IReadOnlyList<Plane>>(planesTree.Branches.Count);
            // Frames keep their per-branch grouping, since the planner injects travel moves at
            // branch boundaries. They stay in solver convention because ToSolverTarget was already
            // applied on input.
            foreach (var branch in planesTree.Branches)
                frames.Add(branch.Select(g => g.Value).ToList());

            // 3. Replay + travel injection (+ collision re-validation).
            var result = CartesianPathPlanner.SolveHandoff(
                chain, tool, collisionOn ? scene : null, frames, configs, rotWeight, retractDist);

            // 4. Outputs — identical formats to the loose path so downstream is unchanged.
            var tree = new GH_Structure<GH_Number>();
            var collidTree = new GH_Structure<GH_String>();
            var tcpPoints = new List<Point3d>();
            var solverFrames = new List<Plane>();   // the path targets, solver convention (fed DIRECTLY)
            int pathCollisions = 0, travelCollisions = 0, pathWPs = 0, travelWPs = 0;
            double posErrSum = 0, posErrSqSum = 0, posErrMax = 0;
            var collisionPairCounts = new Dictionary<string, int>();
            var collidedPerFrame = new List<bool>();   // per PATH waypoint: did it collide here?

            // Waypoints come back in order with path and travel rows mixed, and each becomes its
            // own trajectory branch, just as in the ordinary solve.
            for (int i = 0; i < result.Waypoints.Count; i++)
            {
                var wp = result.Waypoints[i];
                var path = new GH_Path(i);
                foreach (var v in wp.Config)
                    tree.Append(new GH_Number(useDegrees ? v * 180.0 / Math.PI : v), path);

                // The TCP the configs actually reach — what Px-JointTst's TCP output shows,
                // rather than the frame's own position.
                var tcp = CartesianPathPlanner.TcpAt(chain, tool, wp.Config);
                // tcpPoints therefore records where each config actually puts the TCP, including
                // the travel rows.
                tcpPoints.Add(tcp.Origin);
                if (wp.IsTravel) { travelWPs++; }
                else
                {
                    // Only path waypoints add to the agreement statistics and to the list of
                    // frames sent to the 'frames' output.
                    pathWPs++;
                    // The path frame as it came back from the planner, fed on unchanged.
                    solverFrames.Add(wp.TcpTarget);

                    // Agreement is measured in position only, as the distance between the
                    // planner's target origin and the FK TCP origin.
                    double agreeMm = (wp.TcpTarget.Origin - tcp.Origin).Length;
                    posErrSum += agreeMm; posErrSqSum += agreeMm * agreeMm;
                    if (agreeMm > posErrMax) posErrMax = agreeMm;
                }

                // Unlike the ordinary solve, travel waypoints here are collision-checked too, and
                // they are tallied separately from path waypoints.
                if (collisionOn && scene != null)
                {
                    var (ok, pairs) = CollisionHelper.CheckConfig(scene, wp.Config);
                    // One flag is added per path waypoint, in path order, so collidedPerFrame
                    // lines up index-for-index with the flattened frameStatus list.
                    if (!wp.IsTravel) collidedPerFrame.Add(!ok);

                    if (!ok)
                    {
                        if (wp.IsTravel) travelCollisions++; else pathCollisions++;
                        foreach (var p in pairs)
                        {
                            collidTree.Append(new GH_String(p), path);
                            // The pair counts cover travel and path collisions together, and they
                            // feed the "most common pair" report below.
                            collisionPairCounts.TryGetValue(p, out int cnt);
                            collisionPairCounts[p] = cnt + 1;
                        }
                    }
                    else collidTree.Append(new GH_String("OK"), path);
                }
                else
                {
                    // No collision check ran: the path waypoint counts as collision-free.
                    if (!wp.IsTravel) collidedPerFrame.Add(false);
                }
            }

            logLines.AppendLine($"HANDOFF mode: {pathWPs} validated configs replayed across {planesTree.Branches.Count} branch(es) — path-waypoint IK skipped (0 solves).");
            logLines.AppendLine($"Travel injections: {result.TravelInjections} boundary(ies), {result.IkSolves} IK solves " +
                $"({(collisionOn ? "scene-aware collision-selecting recovery" : "pose-only recovery — collisionOn is off")}), {travelWPs} interpolated waypoints" +
                (result.TravelInjections > 0 ? " (per-branch injection unchanged, frozen pending redesign)." : "."));

            // The average is over path waypoints only. It is 0 when there are none.
            double avgMm = pathWPs > 0 ? posErrSum / pathWPs : 0;
            logLines.AppendLine($"Config↔frame position agreement: avg {avgMm:F3} mm, max {posErrMax:F3} mm " +
                "(expected ≤ PlacePart's posTol on feasible frames; orientation intentionally differs — spin-free).");

            // A large disagreement means the configs do not reach the frames. Say so loudly.
            if (pathWPs > 0 && posErrMax > 5.0)
            {
                // A NEAR-CONSTANT offset is the wrong-tool signature: a missing/different TCP
                // shifts every config by the same vector. Different message, same severity.
                double varPos = Math.Max(0, posErrSqSum / pathWPs - avgMm * avgMm);
                // The offset counts as constant when the average exceeds 5 mm and the standard
                // deviation is under 10% of it. Errors of 20.1 and 19.9 mm give an average of 20,
                // a variance of 0.01 and a deviation of 0.1 < 2, which is constant.
                bool constantOffset = avgMm > 5.0 && Math.Sqrt(varPos) < 0.1 * avgMm;
                string msg = $"Config↔frame agreement is {avgMm:F1} mm avg / {posErrMax:F1} mm max — the replayed configs do NOT " +
                    $"land on the wired frames at this component's TCP. " +
                    (constantOffset
                        ? $"The offset is near-CONSTANT (std {Math.Sqrt(varPos):F2} mm): this is the missing/mismatched-tool signature — " +
                          (tool == null
                              ? "no tool is wired here, so positions were computed at the FLANGE. Wire the SAME tool PlacePart validated with (tcpPoint/tcpPlane users: reconstruct it with Px-TCP)."
                              : "the wired tool's TCP does not match the one PlacePart validated with.")
                        : $"Check that path carries Px-PlacePart's placedFrames (not re-derived frames) and that configs come from the same run.");
                logLines.AppendLine("⚠ " + msg);
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, msg);
            }

            // All of the cross-checking below runs only when collision checking is on. Otherwise
            // only the agreement report above is produced.
            if (collisionOn)
            {
                logLines.AppendLine($"Collisions: path {pathCollisions}/{pathWPs}, travel {travelCollisions}/{travelWPs} waypoints. " +
                    $"Scene: {(hasWorkpiece ? "workpiece WIRED" : "NO workpiece — the part was NOT tested")}{(hasWorkpiece && toolContact ? ", tool↔workpiece EXCUSED (toolContact=true)" : "")}. " +
                    "Invariant: path collisions should equal PlacePart's collision-infeasible count when both components see the same workpiece, obstacles, tool AND toolContact setting.");

                // A clean run with no workpiece says almost nothing — every path frame just looks
                // free because the part itself was never tested. Say so.
                if (!hasWorkpiece)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Remark,
                        "No 'workpiece' wired: path collisions were checked against the environment only — the part itself was never tested, " +
                        "so a clean result does NOT reproduce PlacePart's guarantee.");

                // frameOK is Px-PlacePart's per-frame verdict: collisions on frames it already
                // failed are expected, collisions on frames it passed are violations.
                var classification = CartesianPathPlanner.ClassifyPathCollisions(collidedPerFrame, frameStatus != null && frameStatus.Count == collidedPerFrame.Count ? frameStatus : null);
                // The mismatch warning fires only when some frameOK values were wired. An empty
                // list falls back to the null case without a message.
                if (frameStatus != null && frameStatus.Count > 0 && frameStatus.Count != collidedPerFrame.Count)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"frameOK carries {frameStatus.Count} values but there are {collidedPerFrame.Count} path frames — " +
                        "ignoring it, which means every collision below is treated as a disagreement. Wire Px-PlacePart's frameOK from the SAME run.");

                logLines.AppendLine(!classification.HasFrameStatus
                    ? "Cross-check against Px-PlacePart: frameOK not wired, so every collision found here counts as a disagreement. That is only correct if Px-PlacePart reported 100 % reachable."
                    : $"Cross-check against Px-PlacePart — {classification.ExpectedCollisions} " +
                      $"collision(s) on frames it had already marked unreachable (expected), {classification.GenuineViolations} on frames it said were fine, {classification.CollidingFramesReplayedFree}/{classification.FlaggedCollisionFrames} of its " +
                      $"flagged frames came out clear here.");

                // PlacePart flagged collision frames AND the very same configs check FREE here:
                // the two components hold different scenes, and that must not read as "0
                // collisions — success".
                if (classification.SceneMismatchSuspected)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"SCENE MISMATCH: Px-PlacePart flagged {classification.FlaggedCollisionFrames} frame(s) as " +
                        "COLLISION-infeasible, and ALL of them replay collision-FREE here on the same configs. The two " +
                        "components are not seeing the same scene, so this run's \"0 collisions\" proves nothing. Most " +
                        "likely: the 'workpiece' wired here is the part at its AUTHORING position instead of the PLACED " +
                        "mesh (apply Px-PlacePart's 'placement' transform first). Also check that the obstacle list and " +
                        "hull/capsule shape modes match the ones PlacePart used.");

                // The most common pair is taken from counts that include travel collisions. It is
                // only reported when the classification finds a violation on path frames.
                if (classification.IsViolation)
                {
                    // If the dictionary is empty, FirstOrDefault returns a default pair whose Key
                    // is null, and the null check on the next line handles that case.
                    var top = collisionPairCounts.OrderByDescending(kv => kv.Value).FirstOrDefault();
                    // A tool-against-workpiece pair is recognised by substring: the pair name must
                    // contain both "__tool__" and "workpiece".
                    bool toolVsWp = top.Key != null && top.Key.Contains("__tool__") && top.Key.Contains("workpiece");
                    // Same severity either way: a leak IS leaking, whichever list the count comes from.
                    string survivedLabel = classification.HasFrameStatus ? "frames Px-PlacePart reported as fine" : "poses Px-PlacePart is assumed to have cleared (frameOK not wired)";
                    string leak = $"DISAGREES WITH Px-PlacePart: {classification.GenuineViolations}/{pathWPs} replayed waypoints collide on " +
                        $"{survivedLabel}. Most common pair: {top.Key} ({top.Value}×). " +
                        (toolVsWp && !toolContact ? "This is the tool against the workpiece, which means Px-PlacePart almost certainly ran with toolContact=true " +
                            "— switch toolContact on HERE too so both components check the same things."
                         : toolVsWp ? "The tool-against-workpiece pair is already excused here, so it should not be firing — " +
                            "check that the wired workpiece is the PLACED mesh and is the same part."
                         : "Check that workpiece, obstacles and tool match what Px-PlacePart used, and that the configs come from the same run.");
                    logLines.AppendLine("⚠ " + leak);
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, leak);

                    // At most the six most frequent pairs are listed, each with its count
                    // right-aligned in five characters.
                    foreach (var kv in collisionPairCounts.OrderByDescending(k => k.Value).Take(6))
                        logLines.AppendLine($"    {kv.Value,5}×  {kv.Key}");
                }

                if (travelCollisions > 0)
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning,
                        $"{travelCollisions} interpolated travel waypoint(s) collide — travel solves are best-effort, not a " +
                        "guarantee. Route those travels with Px-RRT.");
            }

            // Outputs are set only after every check has run. The early returns above, taken on a
            // count mismatch, leave all outputs empty.
            DA.SetDataTree(0, tree);
            DA.SetDataList(1, tcpPoints);
            // The first and last configs come from the planner's waypoint list, so either of them
            // could be a travel row.
            if (result.Waypoints.Count > 0)
            {
                DA.SetDataList(2, result.Waypoints[0].Config.Select(v => useDegrees ? v * 180.0 / Math.PI : v).ToList());
                DA.SetDataList(3, result.Waypoints[result.Waypoints.Count - 1].Config.Select(v => useDegrees ? v * 180.0 / Math.PI : v).ToList());
            }
            DA.SetData("log", logLines.ToString());
            DA.SetDataTree(5, collidTree);
            // The path frames from the replay, TOOLPATH convention so they feed straight
            // into ExportJSON/PlacePart.
            DA.SetDataList(6, solverFrames.Select(ToToolpathFrame).ToList());
        }

        // The internal solver stack works in the TCP-frame convention — the plane lands ON the
        // part and the tool points FROM it back out — while components, exporters and robot
        // postprocessors all read toolpath frames, where the tool points INTO the surface.
        // X stays and Y flips, which flips Z and keeps the plane right-handed. Every frame the
        // solver reports goes through this once, in the same place each output sets its own data,
        // so the internal convention never leaks out.
        internal static Plane ToSolverTarget(Plane toolpathFrame) =>
            new Plane(toolpathFrame.Origin, toolpathFrame.XAxis, -toolpathFrame.YAxis);
        /// <summary>
        /// Swapping conventions keeps X and negates Y, and the operation is its own inverse, so one
        /// function serves both directions. For example, X=(1,0,0), Y=(0,1,0), Z=(0,0,1) becomes
        /// Y=(0,−1,0), Z=(0,0,−1), and applying it again restores the original plane.
        /// </summary>
        internal static Plane ToToolpathFrame(Plane solverTarget) => ToSolverTarget(solverTarget);

        /// <summary>
        /// The icon is built on the first get and reused from the static field after that. A
        /// drawing failure falls back to decoding an embedded PNG.
        /// </summary>
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // The canvas is 24×24 pixels, matching the size of a Grasshopper component
                    // icon.
                    var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);
                            using (var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(255, 255, 120, 80), 2.2f)) {
                                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                                // A dashed Bezier curve runs from near the bottom-left to near the
                                // top-right, and the two white dots drawn next mark its two ends.
                                g.DrawBezier(pen,
                                    new System.Drawing.PointF(3, 20), new System.Drawing.PointF(8, 5),
                                    new System.Drawing.PointF(16, 22), new System.Drawing.PointF(21, 4));
                            }
                            g.FillEllipse(System.Drawing.Brushes.White, 1, 18, 4, 4);
                            g.FillEllipse(System.Drawing.Brushes.White, 19, 2, 4, 4);
                            // A clone is stored rather than bmp itself, because bmp is still the
                            // target of the Graphics object inside this using block.
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // Embedded PNG fallback, built once.
                        using var ms = new System.IO.MemoryStream(System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAE50lEQVR4nJ1VWXBTVRg+5zb7njRNU7ukQFKWbgilHVIcS2Eo+gA6Tkd8EvXFF57UGccZHRwfGR/EYTrKDMooBZXtAZqyyJZQEdqGFtpCSpM2gSxNmqZZ78299/zObUqQyvDg/3Bn7n/O//37dzAAoP8lAAQIUCUUQhghhJcBASCMX2gG+IUHT4Va9o8xIgQK6P/2gTFeVAuaVDoHgHLhcb/rCGIWCo6eAyIAs/E0RWGMcTEEAMjk8udujLMs77j54OPpW+F4BmN06vRJyyeekPusYMiTZ0AEgMJ4aDxw5sq9UHQBY+yZiQpRIKSUS5RyyZ0x/0xwvrxUbasxRuYzlLz8xIcqg9Uu5EVhwWFBeJ7MJ7MA8OUhx1QgNhOMD4z4zl69BwD+UDydZT7/7vz+nguTM9FwLHnoN1ea5ou2AIupFTJ3Dnv391zwBeNd9tWXbnniydzmptpAOBGIJK4NeZVySUfLyo6WVZXl2j7XxJ6u9b5AxOX2LVoL5qJCIQFg47oqs1H97ZGrm5pr6yxl3scxtUJCCIx6gnKpKBBJpLJMo63iwM/XTAZVn3MiFEvVWcoAlhotKnYFAGVy+T1vvjo+FXnom+UB7WzXsDx5OB2NxNP1q8w6lTyZYcr0yi57nVIuNRlUgfD8UoGK7QcCaqV0YGRar1V2ttkarWaTQZXOMnOJbDyZW1trIgSmQwnnoJfJc75gPEezc4msWikrDoioUCKM0e37/pVVpTKpKBBOGPXKG3enS7Uyjuf3dW9RKaQHjl6tNGp0WkWe51Np5sTFkWyGbmuydLZZZRJxYbIJASGig8ede3dt6nNNdLRYex3uRDKn08jtzbVNNvPx/rvb2mxquSS2kPXMRDmebG+z3Z8Kb1m/4vnJBgQIVZm0X/9wyaBV8Dxpbaju3tFkqdA3Ws3H+obf2dY4l8jkOV6rkr21taGtsabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6Xc4O7tzZMR5JHzw1/9X3/9UEvnecu3/IAoDNXRm/e9RYmWUiNAEGAUxn6z9uTaoU0x7C+4HztK3qVXNI/4LFWGswmze2xx9tbraOe0ObmGofrwa7X6wa0pcvtfXfH+sI+LW0/T6CEwhf/8oxNhRUysVYtL9Upjp0f7rKvNmoUHIHXNqz45sfLGrXMVm1UyMShWHJ3R4PJoFq2/UBhRDNsKkMTgHSWeaN9zd+j/soyrUIqjiYyySzjdPu++KhzjcV0bzJcU6G3VRtphkUI8YQ8owcAghBm8lye5YKxlO/xHM+TequZYbgMzV4f8s7Opz/Y1WLUKX/tc7c3W8Z9s6cvj362t8PjmzWXqXe2ryUEKAov8ZtUIlIrZaIS6mCvi6JwOJYafRTasLZy33v2VVWGK3ceJTP02531G9dVNVrLP+7ejBCamIrUWUzkKdtQhf4lsuzFoSdO98yn73eUGdSpNLOQont+H4jMpfMsLxOXVBg11eU6jic1Ffpxb6S1oautoabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6Xc4O7tzZMR5JHzw1/9X3/9UEvnecu3/IAoDNXRm/e9RYmWUiNAEGAUxn6z9uTaoU0x7C+4HztK3qVXNI/4LFWGswmze2xx9tbraOe0ObmGofrwa7X6wa0pcvtfXfH+sI+LW0/T6CEwhf/8oxNhRUysVYtL9Upjp0f7rKvNmoUHIHXNqz45sfLGrXMVm1UyMShWHJ3R4PJoFq2/UBhRDNsKkMTgHSWeaN9zd+j/soyrUIqjiYyySzjdPu++KhzjcV0bzJcU6G3VRtphkUI8YQ8owcAghBm8lye5YKxlO/xHM+TequZYbgMzV4f8s7Opz/Y1WLUKX/tc7c3W8Z9s6cvj362t8PjmzWXqXe2ryUEKAov8ZtUIlIrZaIS6mCvi6JwOJYafRTasLZy33v2VVWGK3ceJTP02531G9dVNVrLP+7ejBCamIrUWUzkKdtQhf4lsuzFoSdO98yn73eUGdSpNLOQont+H4jMpfMsLxOXVBg11eU6jic1Ffpxb6S1oautoabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6Xc4O7tzZMR5JHzw1/9X3/9UEvnecu3/IAoDNXRm/e9RYmWUiNAEGAUxn6z9uTaoU0x7C+4HztK3qVXNI/4LFWGswmze2xx9tbraOe0ObmGofrwa7X6wa0pcvtfXfH+sI+LW0/T6CEwhf/8oxNhRUysVYtL9Upjp0f7rKvNmoUHIHXNqz45sfLGrXMVm1UyMShWHJ3R4PJoFq2/UBhRDNsKkMTgHSWeaN9zd+j/soyrUIqjiYyySzjdPu++KhzjcV0bzJcU6G3VRtphkUI8YQ8owcAghBm8lye5YKxlO/xHM+TequZYbgMzV4f8s7Opz/Y1WLUKX/tc7c3W8Z9s6cvj362t8PjmzWXqXe2ryUEKAov8ZtUIlIrZaIS6mCvi6JwOJYafRTasLZy33v2VVWGK3ceJTP02531G9dVNVrLP+7ejBCamIrUWUzkKdtQhf4lsuzFoSdO98yn73eUGdSpNLOQont+H4jMpfMsLxOXVBg11eU6jic1Ffpxb6S1oautoabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6Xc4O7tzZMR5JHzw1/9X3/9UEvnecu3/IAoDNXRm/e9RYmWUiNAEGAUxn6z9uTaoU0x7C+4HztK3qVXNI/4LFWGswmze2xx9tbraOe0ObmGofrwa7X6wa0pcvtfXfH+sI+LW0/T6CEwhf/8oxNhRUysVYtL9Upjp0f7rKvNmoUHIHXNqz45sfLGrXMVm1UyMShWHJ3R4PJoFq2/UBhRDNsKkMTgHSWeaN9zd+j/soyrUIqjiYyySzjdPu++KhzjcV0bzJcU6G3VRtphkUI8YQ8owcAghBm8lye5YKxlO/xHM+TequZYbgMzV4f8s7Opz/Y1WLUKX/tc7c3W8Z9s6cvj362t8PjmzWXqXe2ryUEKAov8ZtUIlIrZaIS6mCvi6JwOJYafRTasLZy33v2VVWGK3ceJTP02531G9dVNVrLP+7ejBCamIrUWUzkKdtQhf4lsuzFoSdO98yn73eUGdSpNLOQont+H4jMpfMsLxOXVBg11eU6jic1Ffpxb6S1oautoabXMWxvqs3SbHH6BSCKwizHd9nXVJm0UrH4zlhgbCpcYdTkWf6XElO+IZOTD5T09fGmHyXHwhc9wxTDOsoAUQCgYAIw9nfjpy+MlcmuN5juM5vsCrz6Rwe5EtmRfql5P/84Qv7GDhwn+Zf9kzsQQkfIEgXPLSl+Jl8g8F+RAq2IvVgQAAAABJRU5ErkJggg=="));
                        // The stream is read only once, right here, to build the fallback bitmap
                        // stored in the static field.
                        _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                // Either branch above has assigned the field by this point unless the fallback
                // also threw, which is why the null-forgiving operator is used.
                return _cachedIcon!;
            }
        }

        /// <summary>
        /// Grasshopper identifies this component type in saved documents by this value, so changing
        /// it would stop existing files from finding the component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return new Guid("E5F6A7B8-C9D0-1E2F-3A4B-5C6D7E8F9A0B"); }
        }
    }
}
