/*
 * Solves inverse kinematics for a single target plane as a Grasshopper component. Each solve
 * parses the URDF file into a RobotChain, converts the seed list to radians padded to the chain's
 * DOF, and optionally runs DLSSolver. The resulting angles then feed forward kinematics, the error
 * report, the skeleton and the visual meshes. When collision checking is on, a collision scene is
 * kept across solves in two instance fields passed by reference to CollisionHelper; the removal
 * and document-close overrides pass the same fields back for release. Three index fields record
 * where the optional inputs were registered, so SolveInstance reads them from the same slots.
 */
using System;
using System.Drawing;

using Grasshopper.Kernel;
using Rhino.Geometry;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Core.Solvers;
using Beltelor.Grasshopper.Helpers;
using Beltelor.Collision;

namespace Beltelor.Grasshopper.Components
{
    public class IKSolverComponent : GH_Component
    {
        // Cache fields — invalidated when obstacles change
        private CollisionScene _cachedScene;
        /// <summary>
        /// Always passed by reference alongside _cachedScene, so CollisionHelper can update or
        /// clear both together.
        /// </summary>
        private string _cachedFingerprint;
        /// <summary>
        /// Set from the return values of the Add calls in RegisterInputParams; SolveInstance uses
        /// these instead of fixed numbers for the obstacles, collisionOn and rotWeight inputs.
        /// </summary>
        private int _obsIdx;
        private int _togIdx;
        private int _rotWeightIdx;

        /// <summary>Release collision resources when component is removed.</summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            // Releases the cached scene before the base handler runs, while the fields still hold
            // it.
            CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        /// <summary>Release collision resources when document closes.</summary>
        public override void DocumentContextChanged(GH_Document document, GH_DocumentContext context)
        {
            // Only the Close context releases the scene; other context changes keep it for the
            // next solve.
            if (context == GH_DocumentContext.Close)
                CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.DocumentContextChanged(document, context);
        }
        /// <summary>
        /// Passes the display name, nickname, description, category "Beltelor" and subcategory
        /// "Kinematics" to GH_Component.
        /// </summary>
        public IKSolverComponent() 
            : base("Beltelor IK Solver", "Px-IKSolve", 
                "Works out the joint angles that put the tool at a given plane — the reverse of dragging sliders.\n\nSolves ONE target. For a whole toolpath use Px-CartPath; to travel somewhere without hitting anything use Px-RRT.", 
                "Beltelor", 
                "Kinematics") 
        { 
        }

        /// <summary>
        /// Inputs 0 to 5 sit at fixed positions that SolveInstance reads by number, so reordering
        /// them would shift every read; later inputs are located through the stored indices.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath", "Path to .urdf file", GH_ParamAccess.item);
            pManager.AddPlaneParameter("targetPlane", "targetPlane", "Where you want the tool to end up. Without a tool wired this is the flange; with one, it is the tool tip", GH_ParamAccess.item);
            pManager.AddNumberParameter("seedAngles", "seedAngles", "Pose to start searching from. A pose near the answer solves faster and avoids the arm flipping to a different configuration", GH_ParamAccess.list);
            pManager.AddBooleanParameter("run", "run", "Boolean toggle to run solver", GH_ParamAccess.item, false);
            pManager.AddBooleanParameter("useDegrees", "useDegrees", "True if input/output is in degrees", GH_ParamAccess.item, true);
            pManager.AddGenericParameter("tool", "tool", "Optional ToolData — when provided, target is treated as TCP position", GH_ParamAccess.item);
            // targetPlane, seedAngles and tool may stay unwired; run and useDegrees fall back to
            // their registered defaults of false and true.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[5].Optional = true;
            // The Add method returns the new parameter's index, which is kept for both the
            // Optional flag and the read in SolveInstance.
            _obsIdx = pManager.AddMeshParameter("obstacles", "obstacles", "Environment obstacle meshes for collision checking (convex hull per mesh)", GH_ParamAccess.list);
            _togIdx = pManager.AddBooleanParameter("collisionOn", "collisionOn", "Enable collision detection (default: off — no performance cost when disabled)", GH_ParamAccess.item, false);
            pManager[_obsIdx].Optional = true;
            pManager[_togIdx].Optional = true;
            // The registered default of 50.0 matches the local fallback used in SolveInstance.
            _rotWeightIdx = pManager.AddNumberParameter("rotWeight", "rotWeight", "Orientation weight for the IK solver (default 50.0).\nLower values (e.g. 50) prioritize position and improve global convergence stability.\nHigher values (e.g. 500) enforce strict orientation matching.", GH_ParamAccess.item, 50.0);
            pManager[_rotWeightIdx].Optional = true;
        }

        /// <summary>
        /// SolveInstance writes outputs by these positions 0 to 8; position 3 (chainInfo) also
        /// carries the "Invalid path." text and exception details.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("jointAngles", "jointAngles", "Final joint angles", GH_ParamAccess.list);
            pManager.AddPlaneParameter("eefPlane", "eefPlane", "Final End Effector (flange) plane", GH_ParamAccess.item);
            pManager.AddTextParameter("error", "error", "Final positional error & solver log", GH_ParamAccess.item);
            pManager.AddTextParameter("chainInfo", "chainInfo", "Robot chain summary", GH_ParamAccess.item);
            pManager.AddLineParameter("skeleton", "skeleton", "Lines of the robot skeleton", GH_ParamAccess.list);
            pManager.AddMeshParameter("visuals", "visuals", "Meshes of the robot", GH_ParamAccess.list);
            pManager.AddPlaneParameter("tcpPlane", "tcpPlane", "TCP plane (same as eefPlane if no tool)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("isCollisionFree", "isCollisionFree", "True if the IK solution is collision-free (only valid when collisionOn=true)", GH_ParamAccess.item);
            pManager.AddTextParameter("collisionPairs", "collisionPairs", "Names of colliding pairs (empty if collision-free)", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string urdfPath = string.Empty;
            Plane targetPlane = Plane.WorldXY;
            var seedAnglesInput = new System.Collections.Generic.List<double>();
            bool run = false;
            bool useDeg = true;
            ToolData tool = null;



            // Only urdfPath stops the solve when missing, leaving every output unset; the other
            // reads keep their defaults when unwired, such as WorldXY for the target, false for
            // run and true for degrees.
            if (!DA.GetData(0, ref urdfPath)) return;
            DA.GetData(1, ref targetPlane);
            DA.GetDataList(2, seedAnglesInput);
            DA.GetData(3, ref run);
            DA.GetData(4, ref useDeg);
            // A null result means no tool, which makes the target the flange plane throughout the
            // rest of the method.
            tool = ToolInput.Read(this, DA, 5);

            // Collision inputs (optional — defaults: no obstacles, collision off)
            var (obstacles, collisionOn) = CollisionHelper.ReadCollisionInputs(DA, _obsIdx, _togIdx);
            // Stays 50.0 if the input cannot be read.
            double rotWeight = 50.0;
            DA.GetData(_rotWeightIdx, ref rotWeight);

            // An empty string still passes GetData, so this check reports the problem only on
            // chainInfo and sets no other output.
            if (string.IsNullOrEmpty(urdfPath))
            {
                DA.SetData(3, "Invalid path.");
                return;
            }

            try
            {
                // The file is parsed on every solve; parse failures go to the catch block below.
                RobotChain chain = URDFParser.Parse(urdfPath);
                var seedAngles = new System.Collections.Generic.List<double>();

                if (seedAnglesInput != null)
                {
                    // Seeds are stored internally in radians, for example 90 degrees becomes about
                    // 1.5708.
                    if (useDeg)
                    {
                        foreach(var d in seedAnglesInput) seedAngles.Add(d * Math.PI / 180.0);
                    }
                    else
                    {
                        seedAngles.AddRange(seedAnglesInput);
                    }
                }
                
                // Ensure dimensions match DOF
                if (chain.DOF > 0)
                {
                     while(seedAngles.Count < chain.DOF) seedAngles.Add(0.0);
                }

                // This is the same list object as seedAngles, so when the solver does not run, the
                // outputs show the padded seed pose: a 6-DOF chain given four seeds reports the
                // last two joints as zero.
                var solvedAngles = seedAngles;
                string log = "";
                
                // Used only in the debug report; the solver itself receives the original
                // targetPlane together with the tool.
                Plane flangeTarget = tool != null ? tool.TCFToT0CF(targetPlane) : targetPlane;
                // With run false or a chain without joints, the solver is skipped and log stays
                // empty.
                if (run && chain.DOF > 0)
                {
                    solvedAngles = DLSSolver.Solve(
                        chain, targetPlane, seedAngles, out log, tool, rotWeight,
                        rotTolRad: DLSSolver.DefaultRotTolRad);
                }

                // Output angles in requested unit
                if (useDeg)
                {
                    var degOut = new System.Collections.Generic.List<double>();
                    foreach (var r in solvedAngles)
                    {
                        // Wraps into the range (-180, 180]; for example 630 becomes 270 and then
                        // -90, and exactly -180 becomes 180.
                        double d = r * 180.0 / Math.PI;
                        while (d <= -180) d += 360;
                        while (d > 180) d -= 360;
                        degOut.Add(d);
                    }
                    DA.SetDataList(0, degOut);
                }
                else
                {
                    var radOut = new System.Collections.Generic.List<double>();
                    foreach (var r in solvedAngles)
                    {
                        // Same wrapping in radians, into (-π, π]; exactly -π maps to π.
                        double rad = r;
                        while (rad <= -Math.PI) rad += 2 * Math.PI;
                        while (rad > Math.PI) rad -= 2 * Math.PI;
                        radOut.Add(rad);
                    }
                    DA.SetDataList(0, radOut);
                }

                // Flange plane (always available)
                Plane flangePlane = chain.ComputeFK(solvedAngles);
                // eefPlane comes from forward kinematics on the solved angles, so it shows the
                // pose actually reached rather than the requested target.
                DA.SetData(1, flangePlane);

                // TCP plane (equals flange when tool is null)
                Plane tcpPlane = flangePlane;
                // The tool maps the achieved flange back to the tool tip, the inverse direction of
                // the conversion used for flangeTarget.
                if (tool != null) tcpPlane = tool.T0CFToTCF(flangePlane);

                var sbRes = new System.Text.StringBuilder();
                if (tool != null)
                {
                    // TCP-aware report — show both the user's requested TCP and the equivalent flange target
                    double tcpErr = (targetPlane.Origin - tcpPlane.Origin).Length;
                    // Both errors compare origins only, so orientation mismatch does not appear in
                    // these numbers.
                    double flangeErr = (flangeTarget.Origin - flangePlane.Origin).Length;

                    sbRes.AppendLine("=== TCP-AWARE IK DEBUG ===");
                    sbRes.AppendLine($"Tool: \"{tool.Name}\"");
                    sbRes.AppendLine($"TCP Local Offset: ({tool.TCPInFlange.Origin.X:F2}, {tool.TCPInFlange.Origin.Y:F2}, {tool.TCPInFlange.Origin.Z:F2}) [{tool.TCPInFlange.Origin.DistanceTo(Point3d.Origin):F1}mm]");
                    sbRes.AppendLine($"---");
                    sbRes.AppendLine($"User Target (TCP):     ({targetPlane.Origin.X:F2}, {targetPlane.Origin.Y:F2}, {targetPlane.Origin.Z:F2})");
                    sbRes.AppendLine($"Converted Target (Flange): ({flangeTarget.Origin.X:F2}, {flangeTarget.Origin.Y:F2}, {flangeTarget.Origin.Z:F2})");
                    sbRes.AppendLine($"Target shift distance: {(targetPlane.Origin - flangeTarget.Origin).Length:F2} mm");
                    sbRes.AppendLine($"---");
                    sbRes.AppendLine($"Achieved Flange: ({flangePlane.Origin.X:F2}, {flangePlane.Origin.Y:F2}, {flangePlane.Origin.Z:F2})");
                    sbRes.AppendLine($"Achieved TCP:    ({tcpPlane.Origin.X:F2}, {tcpPlane.Origin.Y:F2}, {tcpPlane.Origin.Z:F2})");
                    sbRes.AppendLine($"---");
                    sbRes.AppendLine($"Flange error: {flangeErr:F3} mm (solver accuracy)");
                    sbRes.AppendLine($"TCP error:    {tcpErr:F3} mm (what matters)");
                }
                else
                {
                    // Without a tool, the requested plane is compared directly with the achieved
                    // flange origin.
                    double posErr = (targetPlane.Origin - flangePlane.Origin).Length;
                    sbRes.AppendLine($"Final Pos Error: {posErr:F3} mm");
                }
                // The solver log is appended in both branches and stays empty when the solver did
                // not run.
                sbRes.AppendLine($"Solver Log:\n{log}");
                DA.SetData(2, sbRes.ToString());
                
                // Combines the parser's path detection text, the tree dump and joint and link
                // counts into the chainInfo output.
                string diag = $"Path Detection:\n{chain.PathDebugInfo}\n\nTree Structure:\n{chain.DumpTree()}" + 
                              $" \n\nStats: {chain.ActiveJoints.Count} Active DOF / {chain.AllJoints.Count} Joints / {chain.Links.Count} Links.";
                // This is assigned before visuals and skeleton are built from the chain; a null
                // tool sets it to null.
                chain.ActiveTool = tool; // Inject tool into chain for visual drawing

                var visuals = chain.GetVisualsWithTool(solvedAngles);
                if (visuals.Count > 0)
                {
                    // Only the first mesh's bounding-box diagonal is reported, as a size check of
                    // the loaded geometry.
                    var bbox = visuals[0].GetBoundingBox(false);
                    diag += $"\nFirst Mesh BBox: {bbox.Diagonal.Length:F2}mm";
                }
                // chainInfo is set after the bounding-box line has been appended to diag.
                DA.SetData(3, diag);

                var skeleton = chain.GetSkeleton(solvedAngles);
                DA.SetDataList(4, skeleton);
                DA.SetDataList(5, visuals);
                DA.SetData(6, tcpPlane);

                // Collision check (only if collisionOn)
                if (collisionOn)
                {
                    // The scene is requested only when collision is on, with the current chain,
                    // tool and obstacles plus the cache fields by reference.
                    var scene = CollisionHelper.GetOrBuildScene(chain, tool, obstacles, ref _cachedScene, ref _cachedFingerprint);
                    if (scene != null)
                    {
                        // solvedAngles is always in radians here, whatever useDegrees says, since
                        // only the output copies were converted.
                        var (collisionFree, cPairs) = CollisionHelper.CheckConfig(scene, solvedAngles.ToArray());
                        DA.SetData(7, collisionFree);
                        DA.SetDataList(8, cPairs);

                        // Color colliding robot meshes red
                        if (!collisionFree)
                        {
                            // Each pair string is split on " vs ", and both names are added; for
                            // example "a vs b" adds "a" and "b".
                            var colliding = new System.Collections.Generic.HashSet<string>();
                            foreach (var pair in cPairs)
                                foreach (var link in pair.Split(new[] { " vs " }, StringSplitOptions.RemoveEmptyEntries))
                                    colliding.Add(link);

                            foreach (var m in visuals)
                            {
                                if (m == null) continue;
                                // Only meshes tagged with a LinkName user string whose value
                                // appears in a colliding pair are recolored; others keep their
                                // colors.
                                string linkName = m.GetUserString("LinkName");
                                if (!string.IsNullOrEmpty(linkName) && colliding.Contains(linkName))
                                {
                                    var red = Color.Red;
                                    // One color per vertex, replacing any existing vertex colors
                                    // on that mesh.
                                    var cols = new Color[m.Vertices.Count];
                                    for (int i = 0; i < cols.Length; i++) cols[i] = red;
                                    m.VertexColors.SetColors(cols);
                                }
                            }
                        }
                    }
                    else
                    {
                        // If no scene could be built, isCollisionFree still reports true, and the
                        // pair list carries a marker string instead of being empty.
                        DA.SetData(7, true);
                        DA.SetDataList(8, new System.Collections.Generic.List<string>() { "(scene build failed)" });
                    }
                }
                else
                {
                    // With collision off, the flag is true and the pair list is empty, which is
                    // why the flag is only meaningful when collisionOn is set.
                    DA.SetData(7, true);
                    DA.SetDataList(8, new System.Collections.Generic.List<string>());
                }
            }
            catch (Exception e)
            {
                // Failures raise an error balloon and put the message and stack trace on
                // chainInfo; outputs already set earlier in the try block keep their values.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, e.Message);
                DA.SetData(3, $"Error: {e.Message}\ntrace: {e.StackTrace}");
            }
        }

        /// <summary>
        /// Static, so the icon is built once and shared by every instance of the component.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // The working bitmap is disposed when the block ends, so the cache stores a
                    // clone of it.
                    using var bmp = new Bitmap(24, 24);
                    try
                    {
                        using (var g = Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(Color.Transparent);
                            using (var p = new Pen(Color.FromArgb(200, 200, 200), 1.5f))
                            {
                                // Draws a circle with a full-width crosshair; the filled dot below
                                // marks the centre.
                                g.DrawEllipse(p, 2, 2, 20, 20);
                                g.DrawLine(p, 12, 0, 12, 24);
                                g.DrawLine(p, 0, 12, 24, 12);
                            }
                            
                            g.FillEllipse(Brushes.Coral, 10, 10, 4, 4);
                            _cachedIcon = (Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If drawing throws, the icon is decoded from an embedded PNG instead.
                        var ms = new System.IO.MemoryStream(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAAGf0lEQVQ4EU3BC1DT9x0A8O+PyCA7PLDh8GSFgqwItBDIMpiYUCosxBjuKDCpFawhUXOQYzwjItjFklSGYiOSyYFdEqpbHpDQiGJ5FJE6AwhSIwiHLYOArNA7kddB8v//tuVuj88HEaQT/g2BCwJEEE4KhYIBI3C7ceOGSqUCgLy8PKEwFwNCgAmCoFAoGDAAAsAIEAAggnQCRj09Pfv27QsICJBIJE1NTXQ6/fZty/LyT+3t7WNjY3q9HgD0en1CQkJqauro6OjJkycbGhrsdvvz58+TkpLQvxCk89bNv+Tk5ISEhLS1tdHpdHCRy+VxcXGVlZXJyckYk3K5IiMjIzo6uqqqClzGxsbS09NfvHih1Wqzs7MRQTrv9/WncFPYLLZarQ4JCXE4HLGxsdevX6+rqyss/H1urtBoNBoMhpmZH5hM5unTYgBwd3efnp7OFeb29/d33r37/vsHEUE6EbjNzc35+fl5enqazebbHbc5v+Xk5eUplcrm5mbeYZ7lK0twcLBS+bmX187q6urh4WGRSJiW9sHW1tbiPxYDAwIBABGks6iwuL6+fs+ePV1dX0dEvKPT647nHN/e3vbx8WlraxsZGSktLQWA1NRUnU5HpVLBZXx8nMPhLCwsSCT5SuVV9HJx3n/PmxhjALhYU+NLe+P0aTFBEAAgFAkVcsXIyEhtbW1vby8AsNnsqKio9PR0Nze31tbWa9euAQBCaOHlPFrfWHsrMGh5eTk/Pz8EkqUiwuL6+fs+ePV1dX0dEvKPT647nHN/e3vbx8WlraxsZGSktLQWA1NRUnU5HpVLBZXx8nMPhLCwsSCT5SuVV9HJx3n/PmxhjALhYU+NLe+P0aTFBEAAgFAkVcsXIyEhtbW1vby8AsNnsqKio9PR0Nze31tbWa9euAQBCaOHlPFrfWHsrMGh5eTk/Pz8KEgqlWKMASAtLc1gMGRlZXV0dGg0mubmpu7uHi8vr5KSkvj4+NLS0vpr9efPn++/3+/r6zs7+3dEkM4no2MPHz5kMBjj4+Otra2dnZ0JCQmdnZ1UKpXJZD5+/NjD42cajcbY2npSJKqrq/vxx6Xp6WlfX9+zZ8++evUqKelgTAwDEaRzYf7lnTt31Gq1w+EQiUQtLS0Wi2XXLh8A1HGnI/tYNgC0tLTweDwWiyUUCldWVi5fvqzRqKuqzp87dy4iIiI4OBjdvHnTZDJ5e3snJyevrq5OTEzweDwajSa7ILsgk0VF0dfW1jDGO3futFqtMpksMTExPj6+sLCw4lyFp4fn1atXIyLCmUwmioyMXFhYMBj0RUXFO3bskEqlp06dotPpAoFApWro7u4OD48AgC+/bGlqap6dnfXz85PL5Rsb6ysrry0Wy61btxgMht1uR6GhoVNTUywWS6fTXbx4Ua1Wr66uAsCxYx9xDx3ipnCDg4MBoKen5/HIyB8++USukHNTuE+ejL4VFKRS/WlqcnJzc3N5eRnV1v6xrEwKAAKBwN/fXy6Xw39UVVXJZDK73Q6AAwICAUAgOEGl/ry6+tOUlJQrV67k5gpVKlVmZmZFRQUiSKf6z5r29nZ/f3+FQiEUCk0m0+7duwsKCigUikgkVCg+6+vra2y8zmT+2uFwKBQKrVY7NzfHZrNramp6e3tpNJAIEAE6Vxa+sloMISFhSUlHVxbW2exWGKx+MyZM54uZrNp//742NjY/v776+sbGo0mMfE9gSDXan3U2/vNxMREZmamn58f2nJsRb0bNTk5iRAyGg3p6RlLS0uVlZUkSTY2NrJYrKNHj2o0Gh8fn+7urtraS1KplMViGY3Gbx9+m5mRiTEODQ21PbOhOftswJuB4FJQUKBUKkmSlMlkJpOppKSkrKysqampq6tLIskPCwsfHh76+OMTIpGoqKiosKhQ+bkSXObmZhFBOniH+Pfu3aNSqT093fv3x29vbxcXF5MkOTg4yOPxYmNjaTQagxHj4eEJ/+fRo78dTEra3NjkcDidnXcRQTpJAlut1qCgIP9f+H839t3GxsaBAwfCwsLCw8OHhob4fP6DBw8wxn1939Bovmaz2Wq1fvhhVnR0zPz8/MzMD3Fxv6FQKIggnZPPJ48cyeLzD5eVSffu3atQKCQSCcYYXMRi8cDAgM1mKy8/w2Kx+al8wODt7f399y8uXbpssVh0ur+Gh0cggnRqNS0CgeDtt3+p1xtiYmIaGhokEgnGGFzEYvHAwIDNZjty5HcMxq/Ky8vBZXR0NCsra2pq6osvbpw4IUAE6SSchFbbwmQyIyPfTUv7gMvlSiQSjDG4iMXigYEBm83W3NzMSeEksBNmZmb4/MNmc/uzZ88GhwaP5xx3d3dHBOlEgOB/0OvXK7t2vYExBhexWPz06dPExPcuXPgUIbS9vb24uBgQGIDgvxAA/BPozRyK1On9cAAAAABJRU5ErkJggg=="));
                        _cachedIcon = new Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper identifies saved instances of this component by this GUID, so it must stay
        /// fixed.
        /// </summary>
        public override Guid ComponentGuid => new Guid("AC9CFD02-CEFE-4DDF-90A0-06BFD029BB4A");
    }
}
