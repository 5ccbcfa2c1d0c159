/*
 * Loads a robot description file, poses it from a list of joint angles, and publishes the flange
 * and tool planes, a skeleton, posed meshes, joint names, limits, a reach estimate and a text
 * report. SolveInstance handles each run in order: it reads the inputs, parses the file, converts,
 * pads and clamps the angles, runs forward kinematics, and builds the report and the limits tree.
 * When the toggle is on, it also checks the pose against a cached collision scene. SolveInstance
 * writes the preview colour, transparency, final meshes and colliding link names into fields, and
 * DrawViewportMeshes reads them back to shade the robot. The cached collision scene lives across
 * runs and is released when the component leaves the document or a document is opened.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Beltelor.Core.Parsers;
using Beltelor.Core.Models;
using Beltelor.Collision;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    public class URDFJointTesterComponent : GH_Component
    {
        /// <summary>
        /// Collision scene reused across solves; the fingerprint is handed to CollisionHelper with
        /// it so the scene can be rebuilt when robot, tool or obstacles change. Both are released
        /// together through CollisionHelper.ReleaseScene.
        /// </summary>
        private CollisionScene _cachedScene;
        private string _cachedFingerprint;
        /// <summary>
        /// Parameter indices returned when the collision and preview inputs are added after the
        /// five positional inputs. SolveInstance reads those inputs through these fields rather
        /// than fixed numbers.
        /// </summary>
        private int _obsIdx, _togIdx, _colIdx, _transIdx;
        /// <summary>
        /// Posed meshes from the last successful solve, drawn by DrawViewportMeshes; null means
        /// nothing to draw.
        /// </summary>
        private List<Mesh> _cachedMeshes;
        public override void RemovedFromDocument(GH_Document document)
        {
            // Frees the cached collision scene before the component goes away, so it does not
            // outlive its owner.
            CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Releases the cached collision scene when the document is opened.
        /// </summary>
        public override void DocumentContextChanged(
            GH_Document document, GH_DocumentContext context)
        {
            // A newly opened document starts without the previous scene; the next solve with
            // collision on builds a fresh one.
            if (context == GH_DocumentContext.Open)
                CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);

            base.DocumentContextChanged(document, context);
        }

        // Preview
        private Color _previewColor = Color.FromArgb(100, 180, 255);
        /// <summary>
        /// Kept within 0..1 by SolveInstance before it reaches the display material.
        /// </summary>
        private double _previewTransparency = 0.3;
        /// <summary>
        /// Link names found colliding in the last solve; their meshes are shaded red in the
        /// preview.
        /// </summary>
        private HashSet<string> _cachedRedLinks = new HashSet<string>();

        /// <summary>
        /// Registers the display name, nickname, description, tab "Beltelor" and panel "Kinematics"
        /// shown in the Grasshopper ribbon.
        /// </summary>
        public URDFJointTesterComponent()
            : base("Beltelor URDF Joint Tester", "Px-JointTst",
                   "Loads a robot and shows it in the viewport. Drag the joint sliders and the arm moves.\n\nStart here: it is the quickest way to confirm a URDF loads, see which joints the robot has and in which order, and find the joint limits. The flange output feeds Px-TCP; the joint names and limits feed everything else.\n\nWire a robot from Px-Robots, or any .urdf path.",
                   "Beltelor", "Kinematics") { }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath",
                "Path to the robot's .urdf file (wire Px-Robots, or point at your own)",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("jointAngles", "jointAngles",
                "One angle per joint, in the robot's own joint order (see the jointNames output). Leave empty for the home pose",
                GH_ParamAccess.list);
            pManager.AddBooleanParameter("useDegrees", "useDegrees",
                "True = interpret angles as degrees", GH_ParamAccess.item, true);
            pManager.AddIntegerParameter("jointIndex", "jointIndex",
                "Report on one joint only, by position in the list. -1 (default) reports all of them", GH_ParamAccess.item, -1);
            pManager.AddGenericParameter("tool", "tool", "Optional TCP/Tool config from Px-TCP", GH_ParamAccess.item);

            // Indices 0..4 follow the order of the Add calls above: 1 is jointAngles, 3 is
            // jointIndex and 4 is tool.
            pManager[1].Optional = true;
            pManager[3].Optional = false;
            pManager[4].Optional = true;

            // Each index is kept because SolveInstance reads these inputs by the stored value.
            _obsIdx = pManager.AddMeshParameter("obstacles", "obstacles", "Environment obstacle meshes for collision checking (convex hull per mesh)", GH_ParamAccess.list);
            _togIdx = pManager.AddBooleanParameter("collisionOn", "collisionOn", "Enable collision detection (default: off — no performance cost when disabled)",
                                                     GH_ParamAccess.item, false);
            // With no obstacles and the toggle at its default of false, no collision work runs.
            pManager[_obsIdx].Optional = true;
            pManager[_togIdx].Optional = true;
            // Preview style — optional
            _colIdx = pManager.AddColourParameter("color", "color", "Robot mesh display colour (default soft blue).",
                                                   GH_ParamAccess.item, Color.FromArgb(100, 180, 255));
            // The defaults here match the field initialisers and the fallbacks in SolveInstance,
            // so preview looks the same whether or not these inputs are wired.
            _transIdx = pManager.AddNumberParameter("transparency", "transparency", "Mesh transparency: 0 = opaque, 1 = invisible. Default 0.3.",
                                                     GH_ParamAccess.item, 0.3);
            pManager[_colIdx].Optional = true;
            pManager[_transIdx].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            // Output order matters: SolveInstance writes by index, with 0 eefPlane, 4 jointInfo, 8
            // collisionStatus, 9 reach and 10 linkNames.
            pManager.AddPlaneParameter("eefPlane", "eefPlane",
                "The flange: the mounting face at the end of the arm, where a tool would bolt on. Wire into Px-TCP", GH_ParamAccess.item);
            pManager.AddNumberParameter("currentAngles", "currentAngles",
                "Full resolved joint config", GH_ParamAccess.list);
            pManager.AddLineParameter("skeleton", "skeleton",
                "Skeleton wireframe lines", GH_ParamAccess.list);
            pManager.AddMeshParameter("visuals", "visuals",
                "Visual meshes in current pose", GH_ParamAccess.list);
            pManager.AddTextParameter("jointInfo", "jointInfo",
                "Rich text: joint names, types, limits", GH_ParamAccess.item);
            pManager.AddTextParameter("jointNames", "jointNames",
                "Active joint names in order", GH_ParamAccess.list);
            pManager.AddNumberParameter("jointLimits", "jointLimits",
                "Limits [lower, upper] per joint", GH_ParamAccess.tree);
            pManager.AddPlaneParameter("tcpPlane", "tcpPlane",
                "TCP plane (= eefPlane if no tool)", GH_ParamAccess.item);
            pManager.AddTextParameter("collisionStatus", "collisionStatus",
                "Live collision status: 'CLEAR' or list of colliding pairs.\nRhino 7 builds have no collision backend and report that here.",
                GH_ParamAccess.item);
            pManager.AddNumberParameter("reach", "reach",
                "How far the FLANGE reaches sideways from the base, in mm — the same estimate Px-PlacePart sizes its search bounds from.\n\nUse it to scale a workpiece to whichever robot is selected, instead of typing a size that only suits one arm.\n\nIt is sampled, so it reads a percent or two LOW, it is the flange and not the tool tip, and it ignores height entirely.",
                GH_ParamAccess.item);
            pManager.AddTextParameter("linkNames", "linkNames",
                "Names of the links that carry collision geometry, from the base outwards.\n\nThis is the list 'hullLinks' is chosen from. Naming a link that is not in this list does nothing at all — silently. Reading the names from here instead of typing them is what lets one definition work on every robot: the same three positions are called link_2/link_4/link_6 on a KUKA and upper_arm_link/forearm_link/wrist_3_link on a UR.",
                GH_ParamAccess.list);
        }

        /// <summary>
        /// Runs once per solve and fills every output on success. On a missing file, zero active
        /// joints or an exception, only the jointInfo text (output 4) is written.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Read inputs ---
            string urdfPath = string.Empty;
            List<double> jointAnglesInput = new List<double>();
            bool useDegrees = true;
            int selectedJointIndex = -1;
            ToolData tool = null;

            // Without a path the component returns immediately and leaves every output empty.
            if (!DA.GetData(0, ref urdfPath)) return;
            DA.GetDataList(1, jointAnglesInput);
            DA.GetData(2, ref useDegrees);
            DA.GetData(3, ref selectedJointIndex);
            // Tool input — optional
            tool = ToolInput.Read(this, DA, 4);

            // Collision inputs
            var (obstacles, collisionEnabled) = CollisionHelper.ReadCollisionInputs(DA, _obsIdx, _togIdx);

            // Read preview style inputs — optional
            Color previewCol = Color.FromArgb(100, 180, 255);
            double previewTrans = 0.3;
            // GetData leaves the local default untouched when nothing is wired, so the defaults
            // above apply.
            DA.GetData(_colIdx, ref previewCol);
            DA.GetData(_transIdx, ref previewTrans);
            _previewColor = previewCol;
            // Clamps transparency into 0..1, for example 1.4 becomes 1 and -0.2 becomes 0.
            _previewTransparency = Math.Max(0, Math.Min(1, previewTrans));
            // Cleared before any early return, so a failed solve never previews meshes from an
            // earlier run.
            _cachedMeshes = null;

            // A path that is empty or not on disk is reported in the jointInfo text rather than as
            // a runtime error.
            if (string.IsNullOrEmpty(urdfPath) || !System.IO.File.Exists(urdfPath))
            {
                DA.SetData(4, "Please provide a valid URDF file path.");
                return;
            }

            try
            {
                // --- Parse URDF ---
                RobotChain robot = URDFParser.Parse(urdfPath);

                // A chain with zero active joints has nothing to pose, so the run ends with a
                // message in jointInfo.
                if (robot.DOF == 0)
                {
                    DA.SetData(4, "URDF loaded but no active joints found.");
                    return;
                }

                // --- Build joint angle vector ---
                List<double> angles = new List<double>();
                // Inputs are converted to radians when useDegrees is true, for example 90 becomes
                // about 1.5708. All kinematics below work in radians.
                if (jointAnglesInput != null)
                {
                    foreach (double a in jointAnglesInput)
                        angles.Add(useDegrees ? a * Math.PI / 180.0 : a);
                }

                // Pad with zeros if fewer provided than DOF
                while (angles.Count < robot.DOF) angles.Add(0.0);

                // Clamp to joint limits
                angles = robot.ClampAngles(angles);

                // --- Current angles output (in deg or rad as requested) ---
                List<double> currentAngles = new List<double>();
                // Converted back from the clamped radians, so the output shows the angles actually
                // used, not the raw input.
                for (int i = 0; i < angles.Count; i++)
                    currentAngles.Add(useDegrees ? angles[i] * 180.0 / Math.PI : angles[i]);

                // --- FK ---
                Plane eefPlane = robot.ComputeFK(angles);

                // --- Skeleton ---
                List<Line> skeleton = robot.GetSkeleton(angles);

                // --- Visuals (apply tool snapshot if wired) ---
                robot.ActiveTool = tool;
                // ActiveTool is set just before this call so the tool-aware visuals can include
                // the tool geometry.
                List<Mesh> visuals = tool != null
                    ? robot.GetVisualsWithTool(angles)
                    : robot.GetVisuals(angles);

                // --- TCP plane ---
                Plane tcpPlane = eefPlane;
                // Without a tool, the TCP plane is the flange plane itself.
                if (tool != null)
                    tcpPlane = tool.T0CFToTCF(eefPlane);

                // --- Joint names ---
                List<string> names = new List<string>();
                foreach (JointData j in robot.ActiveJoints)
                    names.Add(j.Name);

                // --- Joint limits tree ---
                GH_Structure<GH_Number> limitsTree = new GH_Structure<GH_Number>();
                // Each path {i} holds exactly two numbers, lower then upper, for active joint i,
                // converted to degrees when useDegrees is true.
                for (int i = 0; i < robot.ActiveJoints.Count; i++)
                {
                    var j = robot.ActiveJoints[i];
                    double lower = j.LimitLower;
                    double upper = j.LimitUpper;
                    if (useDegrees)
                    {
                        lower *= 180.0 / Math.PI;
                        upper *= 180.0 / Math.PI;
                    }
                    var path = new GH_Path(i);
                    limitsTree.Append(new GH_Number(lower), path);
                    limitsTree.Append(new GH_Number(upper), path);
                }

                // --- Joint info (rich text) ---
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"Robot: {System.IO.Path.GetFileNameWithoutExtension(urdfPath)}");
                sb.AppendLine($"Active Joints: {robot.DOF}  |  Total Joints: {robot.AllJoints.Count}  |  Links: {robot.Links.Count}");
                sb.AppendLine($"Angles unit: {(useDegrees ? "degrees" : "radians")}");
                sb.AppendLine(new string('-', 60));

                // Writes one block per active joint in chain order, showing limits and the clamped
                // current value in the chosen unit.
                for (int i = 0; i < robot.ActiveJoints.Count; i++)
                {
                    var j = robot.ActiveJoints[i];
                    double lower = j.LimitLower;
                    double upper = j.LimitUpper;
                    // Guards the index, although padding above already makes angles at least DOF
                    // long.
                    double cur = i < angles.Count ? angles[i] : 0;

                    if (useDegrees)
                    {
                        lower *= 180.0 / Math.PI;
                        upper *= 180.0 / Math.PI;
                        cur *= 180.0 / Math.PI;
                    }

                    string unit = useDegrees ? "deg" : "rad";
                    // The marker appears only when jointIndex matches this joint; the default -1
                    // marks none.
                    string sel = (selectedJointIndex >= 0 && selectedJointIndex == i) ? " <-- SELECTED" : "";

                    sb.AppendLine($"  [{i}] {j.Name}  ({j.Type})");
                    sb.AppendLine($"      Axis: ({j.Axis.X:F2}, {j.Axis.Y:F2}, {j.Axis.Z:F2})");
                    sb.AppendLine($"      Limits: {lower:F1}{unit} .. {upper:F1}{unit}");
                    sb.AppendLine($"      Current: {cur:F2}{unit}{sel}");
                    sb.AppendLine($"      Parent->Child: {j.ParentLinkName} -> {j.ChildLinkName}");
                }

                sb.AppendLine(new string('-', 60));
                sb.AppendLine($"Flange: ({eefPlane.Origin.X:F2}, {eefPlane.Origin.Y:F2}, {eefPlane.Origin.Z:F2}) mm");
                if (tool != null)
                {
                    sb.AppendLine($"TCP:    ({tcpPlane.Origin.X:F2}, {tcpPlane.Origin.Y:F2}, {tcpPlane.Origin.Z:F2}) mm");
                    sb.AppendLine($"Tool: \"{tool.Name}\"  Offset: {tool.TCPInFlange.Origin.DistanceTo(Point3d.Origin):F1}mm");
                }
                // Name of the link the chain solves to, as reported by the parsed robot.
                sb.AppendLine($"Target Link: {robot.TargetLinkName}");

                // Per-joint stats: selected joint gets explicit range %.
                if (selectedJointIndex >= 0 && selectedJointIndex < robot.ActiveJoints.Count)
                {
                    // Only entered when jointIndex names a real active joint; other values add
                    // nothing to the report.
                    int si = selectedJointIndex;
                    var j = robot.ActiveJoints[si];
                    double cur = si < angles.Count ? angles[si] : 0;
                    // Works in radians from the stored limits before converting for display.
                    double rng = j.LimitUpper - j.LimitLower;
                    // Percentage through the range, for example limits -3.0..3.0 rad with cur 0
                    // gives (0 - -3) / 6 * 100 = 50%. A zero or negative range reports 0% instead
                    // of dividing by zero.
                    double pct = rng > 0 ? (cur - j.LimitLower) / rng * 100.0 : 0;
                    sb.AppendLine();
                    sb.AppendLine($"=== SELECTED JOINT [{si}]: {j.Name} ===");
                    sb.AppendLine($"  Position in range: {pct:F1}%");
                    double toUnit = useDegrees ? 180.0 / Math.PI : 1.0;   // the report's unit, as in the joint list
                    string unit = useDegrees ? "deg" : "rad";
                    sb.AppendLine($"  Distance to lower limit: {(cur - j.LimitLower) * toUnit:F3}{unit}");
                    sb.AppendLine($"  Distance to upper limit: {(j.LimitUpper - cur) * toUnit:F3}{unit}");
                }

                // --- Collision detection: only when toggle is ON ---
                string collisionStatus = "Collision: OFF";
                // Stays empty when collision is off or no clash is found, so no mesh gets
                // recoloured.
                var redLinks = new HashSet<string>();
                if (collisionEnabled)
                {
                    // Reuses the cached scene when possible and writes a rebuilt scene back
                    // through the ref fields. A null result skips the check and the report
                    // section.
                    var scene = CollisionHelper.GetOrBuildScene(
                        robot, tool, obstacles,
                        ref _cachedScene, ref _cachedFingerprint, null, false, null);
                    if (scene != null)
                    {
                        // Each entry in pairs is one colliding pair rendered as text; a clear
                        // result comes back with clear set to true.
                        var (clear, pairs) = CollisionHelper.CheckConfig(scene, angles.ToArray());
                        if (clear) { collisionStatus = "✅ CLEAR — no collisions"; }
                        else
                        {
                            // The header counts pairs, followed by one bulleted line per pair, for
                            // example "❌ COLLISION (2 pair(s)):".
                            collisionStatus = $"❌ COLLISION ({pairs.Count} pair(s)):\n" +
                                              string.Join("\n", pairs.Select(p => "  • " + p));
                            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, $"Collision detected: {pairs.Count} pair(s)");
                            // Each pair text is split on " vs " into link names, so "a vs b" adds
                            // both a and b to redLinks. Empty pieces are dropped.
                            foreach (var pair in pairs)
                                foreach (var ln in pair.Split(new[] { " vs " }, StringSplitOptions.RemoveEmptyEntries))
                                    redLinks.Add(ln);
                        }
                        sb.AppendLine();
                        sb.AppendLine("=== COLLISION STATUS ===");
                        sb.AppendLine(collisionStatus);
                    }
                }
                // If collision found: paint the vertices of the colliding links red.
                if (redLinks.Count > 0)
                {
                    // Meshes are matched to links through their "LinkName" user string; meshes
                    // without it are never recoloured.
                    foreach (var m in visuals)
                    {
                        if (m == null) continue;
                        var linkName = m.GetUserString("LinkName");
                        if (!string.IsNullOrEmpty(linkName) && redLinks.Contains(linkName))
                        {
                            // Vertex colours give the red on the output meshes themselves,
                            // separately from the red material used in the viewport preview.
                            var colours = new Color[m.Vertices.Count];
                            for (int i = 0; i < colours.Length; i++)
                                colours[i] = Color.Red;
                            m.VertexColors.SetColors(colours);
                        }
                    }
                }

                // Cache for preview + vertex colours (final, post-collision).
                _cachedMeshes = new List<Mesh>(visuals);
                // Stored together with _cachedMeshes, so the preview always pairs meshes with the
                // link set computed in the same solve.
                _cachedRedLinks = redLinks;

                // --- Set outputs ---
                DA.SetData(0, eefPlane);
                // Indices follow RegisterOutputParams. Output 4 holds the full report here, but
                // the same slot carries the error text on failed runs.
                DA.SetDataList(1, currentAngles);
                DA.SetDataList(2, skeleton);
                DA.SetDataList(3, visuals);
                DA.SetData(4, sb.ToString());
                DA.SetDataList(5, names);
                DA.SetDataTree(6, limitsTree);
                DA.SetData(7, tcpPlane);
                DA.SetData(8, collisionStatus);
                // Both values are computed by ReachEstimate from the parsed robot, independent of
                // the current angles.
                DA.SetData(9, ReachEstimate.FlangeRadialMm(robot));
                DA.SetDataList(10, ReachEstimate.CollisionLinkNames(robot));
            }
            catch (Exception ex)
            {
                // Any failure from parsing through collision shows as an error balloon, and
                // jointInfo gets the message plus stack trace. The other outputs stay unset for
                // this run.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(4, "Error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Draws each valid cached mesh shaded, using the input colour and transparency, or a fixed
        /// red material for links named in _cachedRedLinks.
        /// </summary>
        public override void DrawViewportMeshes(IGH_PreviewArgs args)
        {
            // Copied into a local so the whole loop works on one list even if a solve replaces the
            // field.
            var cached = _cachedMeshes;
            if (cached == null || cached.Count == 0) return;
            var mat = new Rhino.Display.DisplayMaterial(_previewColor, _previewTransparency);
            // Created only when the first colliding mesh is met, at the same transparency as the
            // normal material.
            Rhino.Display.DisplayMaterial redMat = null;
            foreach (var mesh in cached)
            {
                if (mesh != null && mesh.IsValid)
                {
                    var ln = mesh.GetUserString("LinkName");
                    if (!string.IsNullOrEmpty(ln) && _cachedRedLinks != null && _cachedRedLinks.Contains(ln))
                    {
                        if (redMat == null) redMat = new Rhino.Display.DisplayMaterial(Color.FromArgb(230, 60, 60), _previewTransparency);
                        args.Display.DrawMeshShaded(mesh, redMat);
                    }
                    else
                    {
                        args.Display.DrawMeshShaded(mesh, mat);
                    }
                }
            }
        }

        /// <summary>
        /// Left empty so wire-mode preview draws nothing for this component; only the shaded meshes
        /// appear.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args) { }

        /// <summary>
        /// Lets Grasshopper call the draw methods above for this component.
        /// </summary>
        public override bool IsPreviewCapable => true;

        /// <summary>
        /// Embedded PNG image data used as the component icon; it is decoded in Icon below.
        /// </summary>
        private const string IconPngBase64 =
            "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAFTklEQVQ4EZ3Bf0zU5x0H8Pfn7tAqWcP4QzExh/3wwPgR9IL2H0NSOwuJmHApTasXoeKp03YqkgoWrUCYWIUqv5y2ZRiBtQUJaHqVC0K3JmQYWgjOmFXNPQ/XKBmWacwlAvHu+T6bt5pq1r/2epG2IgAIhJ8QYPDLCDB4DhlYABFA2orMzc6XlpZeuXLFZrfBAIQnDECAwXMIPzH4D8uycnNzGhoaFy9eTNrS7+x+Z+nSpZWVlQ6HHU8QfmZu3bqVkvIbIgAEGPyMtNY1NTXT0//8+ONPSFuaX+JAIOBwOPAMY8y9e/euXr1aXl6em5tTW1sbF/dr/I9IJCJE0uTkJGmjBQulJEB46tvvvq2uqpqcDK5bt87v9+fm5h4/fpyIenp6VkfhGcwspSRttGChlAQIgDGm5g81F/v6Pvro5Pr16yORSGtra3p6empqat7Gjb999dWhocGCgjeOHDlCRIhiZiklaaMFC6UkQADKD5ZPqsmOjo5Fi14AqKury+PxbNq0KRAI7Nmzp7i4eHZ2dsuWLSkpySdO1CGKmaWUpC0tkoRSEiCf78u6uvqhoaGKiopvvvnr3r17z5w563Q679696/V6d+3ahaiRkZHs7OxLly7l5+cDYGYpJWmjBQulpGWZzMzM3t7e8fGxwsIiROXn58/MzGRkZJw9e9bhcCCqrKwMQL+///r163abnZmlDJA2WrBQSn799V/+eOZMX2/vjz/eS0tLf/DgQV5e3vz8/KJFLwAUDAa/+OLzzMyVkUgkNTV1bOw7r3f7u79/97X1rzGzlJK0pUWSUEoePPh+WlpacXHxw4cPnU5nYmJiUlJSUVHRiy/+CqBQKFRVVXnt2t+HhoZaWlp8Pl9HR8f33//jxIk6ZpZSkra0SBJKyddfL6ioeP+zzz5vbW2dm5vbvn379PR0SUlJOBwGEBMT09TUtHv3rvfeO3D79m23233o0KEPPzx28eIlZpYyQNpowUIpuWHDhrq6eq/XOzY2Fh8fX19f39fXV1JSEg6HAcTEOJqamhMSEtra2gC8/PKac+fOlZWV+/1+ZpZSkjZasFBKFhW9vXXr1sHBwZMnT3Z3d7vd7lWrVlVXV8fFxRljQqFQdXX18uXLBwYGVq9evWPHDiFEe/v5zs4/M7OUkrTRgoVSsqGh8dGjR1lZWY2NDQMDV4joxo0bmzdvTkxMJKKbN2/mbcxraW5ZtmxZMBhcsGDB0aNHY2NjS0tLmVlKSdpowUIpGQz+kLcxj4ALPT0Z6RmICofDHo/nzp07GRkZ58+fN8YsXLjw2rWJ5OSUlStXXr58ecWKFcwspSRttGChlASosLAwEgl3dXUjanZ21uv1zs/PP3782O/346m+vt6ZmX8NDw93dnYCYGYpJWmjBQulJEBTU1OvrHtl5G8jS5YsuTs19UZBQVZW1ujo6MTERE5uzgeHPzh9+vTatWuzs7M9Hs/w8HBCQgIAZpZSkjZasFBKAgTg008/8fm+2rlzZ1lZ2bFjx2JiYtxuN4ALF7rffPMtAP39/fv27evq6lqzZg2imFlKSdpowUIpCRAAY8ypU6cmJiYOHDjgcrksyxofHzfGuFyu0dHR5ubmqamp9vb25ORkPMXMUkrSluaXWMqA3e7AL/H5vqysrLp//77L5dq2bZvb7bbZbHhKa83MweAkaSuyc8fvnE7n4cOH7XY7nkFExphwOBwKheLj4202GwBjDKKISGtdW1sb/CHY9qc20lZk9tHc/v37BwcHbTYbCDAAAQYgwOA5BBiA8F+WtnJychobG2NjY0lbEQLhCcL/gQBjAPo30oidolpvjvgAAAAASUVORK5CYII=";

        /// <summary>
        /// Decodes the embedded data and builds a new Bitmap on each access.
        /// </summary>
        protected override System.Drawing.Bitmap Icon =>
            new System.Drawing.Bitmap(new System.IO.MemoryStream(Convert.FromBase64String(IconPngBase64)));

        /// <summary>
        /// Identifies the component in saved definitions; changing it breaks existing files that
        /// use this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("4a7d0d3f-6a2b-4a1c-9ecc-8dfea0daa072");
    }
}
