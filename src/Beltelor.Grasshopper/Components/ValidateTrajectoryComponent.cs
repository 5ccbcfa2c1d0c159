/*
 * Checks every waypoint of a joint trajectory for collisions and reports per-waypoint flags, an
 * overall flag, collision pair names and a text summary. SolveInstance parses the URDF into a
 * robot chain and gets a collision scene from CollisionHelper, built from the chain, optional tool
 * and obstacle meshes. It then turns each trajectory branch into one radian joint array, checks
 * them all at once, and formats the outputs. The scene and its fingerprint persist across solves
 * in instance fields and are released when the component is removed or its document closes. The
 * icon is drawn once and shared by all instances through a static field.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Beltelor.Core.Models;
using Beltelor.Core.Parsers;
using Beltelor.Collision;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    public class ValidateTrajectoryComponent : global::Grasshopper.Kernel.GH_Component
    {
        /// <summary>
        /// Held between solves so an unchanged setup can reuse the scene; passed by ref so
        /// CollisionHelper can replace or clear it.
        /// </summary>
        private CollisionScene? _cachedScene = null;
        /// <summary>
        /// Always passed by ref together with _cachedScene, so the helper updates both as a pair.
        /// </summary>
        private string? _cachedFingerprint = null;
        /// <summary>
        /// Static, so the first Icon read by any instance fills it and every later read returns the
        /// same bitmap.
        /// </summary>
        private static Bitmap? _cachedIcon = null;

        public override void RemovedFromDocument(global::Grasshopper.Kernel.GH_Document document)
        {
            // Released before the base call so a deleted component does not keep its scene
            // referenced.
            CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.RemovedFromDocument(document);
        }

        public override void DocumentContextChanged(global::Grasshopper.Kernel.GH_Document document, global::Grasshopper.Kernel.GH_DocumentContext context)
        {
            // Only the Close context releases the cache; any other context change keeps the scene
            // for the next solve.
            if (context == global::Grasshopper.Kernel.GH_DocumentContext.Close)
                CollisionHelper.ReleaseScene(ref _cachedScene, ref _cachedFingerprint);
            base.DocumentContextChanged(document, context);
        }

        public ValidateTrajectoryComponent()
          : base("Beltelor Validate Trajectory", "Px-ValidTraj",
              "DEPRECATED — use Beltelor Collision Check, which now validates a single pose, a batch, or a full trajectory and exposes an 'allValid' run/no-run gate.\n\nKept only so existing definitions keep loading; hidden from the toolbar.",
              "Beltelor", "Planning")
        {
        }

        /// <summary>
        /// Hidden exposure keeps the component off the toolbar while saved definitions that contain
        /// it still load.
        /// </summary>
        public override global::Grasshopper.Kernel.GH_Exposure Exposure => global::Grasshopper.Kernel.GH_Exposure.hidden;

        protected override void RegisterInputParams(global::Grasshopper.Kernel.GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdfPath", "Path to .urdf file", global::Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddNumberParameter("trajectory", "trajectory", "Joint trajectory DataTree — each branch is one waypoint", global::Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddGenericParameter("tool", "tool", "Optional ToolData from Px-TCP", global::Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddMeshParameter("obstacles", "obstacles", "Environment obstacle meshes", global::Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBooleanParameter("useDegrees", "useDegrees", "True if trajectory angles are in degrees", global::Grasshopper.Kernel.GH_ParamAccess.item, true);

            // Indices 2 and 3 are tool and obstacles; urdfPath and trajectory stay required, and
            // useDegrees has a default of true.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(global::Grasshopper.Kernel.GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("isValid", "isValid", "Per-waypoint collision-free flag", global::Grasshopper.Kernel.GH_ParamAccess.list);
            pManager.AddBooleanParameter("trajectoryValid", "trajectoryValid", "True if the ENTIRE trajectory is collision-free", global::Grasshopper.Kernel.GH_ParamAccess.item);
            pManager.AddTextParameter("collisionPairs", "collisionPairs", "Collision pair names per waypoint (DataTree)", global::Grasshopper.Kernel.GH_ParamAccess.tree);
            pManager.AddTextParameter("summary", "summary", "Validation summary with stats", global::Grasshopper.Kernel.GH_ParamAccess.item);
        }

        protected override void SolveInstance(global::Grasshopper.Kernel.IGH_DataAccess DA)
        {
            string urdfPath = "";
            ToolData? tool = null;
            var obstacles = new List<Mesh>();
            bool useDegrees = true;

            // A missing path or trajectory ends the solve with no outputs set.
            if (!DA.GetData(0, ref urdfPath)) return;
            if (!DA.GetDataTree(1, out GH_Structure<GH_Number> trajTree)) return;

            object? toolObj = null;
            // The tool may arrive as ToolData itself or wrapped in a GH_ObjectWrapper; any other
            // type leaves tool null and the check runs without a tool.
            if (DA.GetData(2, ref toolObj))
            {
                if (toolObj is ToolData td) tool = td;
                else if (toolObj is GH_ObjectWrapper ow && ow.Value is ToolData td2) tool = td2;
            }

            // Return values are ignored, so an absent obstacle list stays empty and useDegrees
            // keeps true.
            DA.GetDataList(3, obstacles);
            DA.GetData(4, ref useDegrees);

            // An empty tree sets only the summary output; the other three outputs stay unset.
            if (trajTree.PathCount == 0)
            {
                DA.SetData(3, "No trajectory provided.");
                return;
            }

            try
            {
                RobotChain chain = URDFParser.Parse(urdfPath);
                int dof = chain.DOF;

                // With no active joints there is nothing to pose, so the solve stops with only a
                // summary message.
                if (dof == 0)
                {
                    DA.SetData(3, "Error: URDF has 0 active DOF.");
                    return;
                }

                var scene = CollisionHelper.GetOrBuildScene(chain, tool, obstacles, ref _cachedScene, ref _cachedFingerprint);
                // A null scene means the helper could not build one; only the summary reports it.
                if (scene == null)
                {
                    DA.SetData(3, "Error: Failed to build collision scene.");
                    return;
                }

                // Convert trajectory tree to config list
                var configs = new List<double[]>();
                for (int i = 0; i < trajTree.PathCount; i++)
                {
                    var branch = trajTree.Branches[i];
                    // The array is at least dof long, so short branches are padded with zeros and
                    // long ones keep every value: with dof 6, a 4-value branch gives {a,b,c,d,0,0}
                    // and an 8-value branch gives 8 entries.
                    var angles = new double[Math.Max(branch.Count, dof)];
                    for (int j = 0; j < branch.Count && j < angles.Length; j++)
                    {
                        double v = branch[j].Value;
                        // Converts degrees to radians when requested, e.g. 90 becomes 90·π/180 ≈
                        // 1.5708; otherwise values pass through unchanged.
                        angles[j] = useDegrees ? v * Math.PI / 180.0 : v;
                    }
                    configs.Add(angles);
                }

                var (isValidList, collisionPairsPerWaypoint) = CollisionHelper.CheckConfigs(scene, configs);
                // TrueForAll is true for an empty list, so the overall flag is false only when at
                // least one waypoint reports a collision.
                bool trajectoryValid = isValidList.TrueForAll(v => v);

                DA.SetDataList(0, isValidList);
                DA.SetData(1, trajectoryValid);

                // Collision pairs as DataTree (each branch = one waypoint's collision names)
                var pairsTree = new GH_Structure<GH_String>();
                int collidingWaypoints = 0;
                for (int i = 0; i < collisionPairsPerWaypoint.Count; i++)
                {
                    // Output paths are rebuilt as {0},{1},… from the waypoint index, not copied
                    // from the input tree's paths.
                    var path = new GH_Path(i);
                    // A waypoint counts as colliding when it has any pair names, independent of
                    // its isValid entry.
                    if (collisionPairsPerWaypoint[i].Count > 0)
                    {
                        collidingWaypoints++;
                        foreach (var p in collisionPairsPerWaypoint[i])
                            pairsTree.Append(new GH_String(p), path);
                    }
                    else
                    {
                        // Writing "OK" keeps a branch for every waypoint so branch i lines up with
                        // isValid item i.
                        pairsTree.Append(new GH_String("OK"), path);
                    }
                }
                DA.SetDataTree(2, pairsTree);

                // Summary stats
                var summary = new StringBuilder();
                // Scene statistics come first, followed by the waypoint counts below.
                summary.AppendLine(CollisionHelper.FormatSceneStats(scene, obstacles));
                summary.AppendLine($"Trajectory: {configs.Count} waypoints");
                // With 10 waypoints and 3 colliding this prints "Collision-free: 7/10".
                summary.AppendLine($"Collision-free: {configs.Count - collidingWaypoints}/{configs.Count}");
                if (collidingWaypoints > 0)
                    summary.AppendLine($"⚠ {collidingWaypoints} waypoint(s) have collisions");
                else
                    summary.AppendLine($"✅ Entire trajectory is collision-free");
                DA.SetData(3, summary.ToString());
            }
            catch (Exception ex)
            {
                // Any exception from parsing, scene building or checking is shown both as a
                // component error and in the summary; outputs not yet set stay empty.
                AddRuntimeMessage(global::Grasshopper.Kernel.GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(3, $"Error: {ex.Message}");
            }
        }

        protected override Bitmap Icon
        {
            get
            {
                // After the first successful read the cached bitmap is returned without redrawing.
                if (_cachedIcon != null) return _cachedIcon;

                using Bitmap b = new Bitmap(24, 24);
                try
                {
                    using (Graphics g = Graphics.FromImage(b))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);

                        // Grey for the trajectory curve, green for the checkmark, both fully
                        // opaque on a transparent 24×24 canvas.
                        Color c = Color.FromArgb(255, 120, 130, 150);
                        Color check = Color.FromArgb(255, 60, 200, 80);

                        using (Pen p = new Pen(c, 2))
                        {
                            // Trajectory curve
                            g.DrawBezier(p,
                                new PointF(2, 20), new PointF(8, 8),
                                new PointF(14, 16), new PointF(22, 6));
                        }

                        // Checkmark
                        using (Pen cp = new Pen(check, 2.5f))
                        {
                            // Two strokes meeting at (16,20) form the checkmark over the right
                            // side of the curve.
                            g.DrawLine(cp, 12, 16, 16, 20);
                            g.DrawLine(cp, 16, 20, 22, 10);
                        }

                        _cachedIcon = (Bitmap)b.Clone();
                    }
                }
                catch
                {
                    // If drawing throws, the icon is instead loaded from image data embedded as a
                    // base64 string.
                    string base64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAADEUlEQVR4nK2UTUhUURTHz3njaOM4fuF3ERohhDEbCdJaBFGtpG0QgejKLAksF5UuWgQRQhsLKoSC1JRqEYla+NGgJolBDDb5kZbpmPkxo77R93HvifveOI6pIdKfy/Duvef93v/cOeciEcH/kLTrNwmIEQtNcXeOCAgBd+qICHROocHXvsiJI+Cc4rvjfizrKyZ3WxDjhAgREoaGhMBJUCSU/OpSQUdp4/fWVaYQiC9EbEexSLiq88aBmc5h/7KqOTMc53JTDibZAKRlPVDQVaqR3n6qNi7SYaa5xRnpnCIkfDM4V/TUo3A4eiA2OTqm78SDmUnX0m6X7Dn7VTa+POk6/SQpKsE0aB7FBOuNE9LBnCorfVbwakRWdiL7KbiJW1z99r336Yn9VYtOxIf+4COZi19QGkM4FpcUzB0VvH/VMmYtffOO2+iPXBqqJ6P5orbXO2TL1nog0tk7ZAOKcGCffimYvd115OUJEis50znSu3/r8wFafW9hd6WjIu+upufT8Z033RMj+3yBztaRpKO1GD+NcY5yLv5ybo7DnOj47fKKtSCel7MWoo8IVUEUCRg5hIBPtXVTgcmfDpxnDeTCEkXjwqUvHWy90Tn8kIllVo6+6qjsmwsOCIHNe2TyWerOXcc6El3VxY+ZXlzgJp0RU8fpbetUHYXotLliQFkQCqO37VZyXJiFyovD6R0ACirXGIIiyJICS/HTvgtI7vogoii7YIuI1BLdXnlxQzucmi9UNbbTOMraQCDIT9+TstdcN/Db6A0Ig8dQ8OJ8eH3Uo1U5GNGwSrnWpyAagICexzbNgZhMEmfsdI768TAca/bGZEi40xsns+LF5ZVbWEEV7SwRgMTJxewP5WbGwA0mGBWeGHYDcXtn0KAkagG9Fn5U1Z7o9ZPBfQvGTHBOZZLcOTgfMYxKOAGDSryga358QJcK2OqBwoXGsCJDqsHpmBAhEagbJv6KnxkUmx1h35AhE9QFAdootoHGTHbxGVEayyuJtETuhhLSsMiJwRFl2f2dv1vpVuwsgrVUjAPwBGoZu4akockMAAAAASUVORK5CYII=";
                    byte[] bytes = Convert.FromBase64String(base64);
                    MemoryStream ms = new MemoryStream(bytes);
                    _cachedIcon = new Bitmap(ms);
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// The fixed GUID identifies this component type in saved definitions, so changing it stops
        /// existing files from finding it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("C4D5E6F7-A8B9-0C1D-E2F3-A4B5C6D7E8F9");
    }
}
