/*
 * Converts a sparse joint-space trajectory into a dense one inside Grasshopper. Each input branch
 * is read as one waypoint (an array of joint values), the list is handed to TrajectoryInterpolator
 * for either linear or cubic interpolation, and the result is written back as a tree with one
 * branch per waypoint. A text log reports the method and the waypoint counts. The component icon
 * is drawn once and cached in a static field that every instance of the component shares.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using Beltelor.Core.Solvers;

namespace Beltelor.Grasshopper.Components
{
    public class TrajectoryInterpolatorComponent : GH_Component
    {
        /// <summary>
        /// Shared by every instance of the component and filled on the first Icon read, so the
        /// drawing runs once per process unless it fails and the fallback is used instead.
        /// </summary>
        private static System.Drawing.Bitmap _cachedIcon;

        public TrajectoryInterpolatorComponent()
          : base("Beltelor Trajectory Interpolator", "Px-Interp",
              "Fills in the gaps between waypoints so the robot moves smoothly instead of lurching from pose to pose.\n\nSits between Px-RRT (or Px-IKSolve) and Px-Serial.\n\n⚠ The poses it invents between your waypoints are NOT collision-checked. If the robot is near anything, run the result through Px-CollCheck before sending it.",
              "Beltelor", "Planning")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            // Tree access, so all waypoints arrive in one call; branch order, not the path values,
            // sets the waypoint order.
            pManager.AddNumberParameter("trajectory", "trajectory", "Sparse N-DOF trajectory — each branch is one waypoint", GH_ParamAccess.tree);
            // This value is passed straight to the interpolator and is not range-checked here.
            pManager.AddIntegerParameter("subdivisions", "subdivisions", "Points to insert between each pair of waypoints (default 10)", GH_ParamAccess.item, 10);
            // Only 1 selects linear interpolation; 0 and any other integer fall through to the
            // cubic spline.
            pManager.AddIntegerParameter("method", "method", "Interpolation method: 0 = Cubic Spline (smooth), 1 = Linear", GH_ParamAccess.item, 0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("smoothTrajectory", "smoothTrajectory", "Dense interpolated trajectory — each branch is one waypoint", GH_ParamAccess.tree);
            pManager.AddTextParameter("log", "log", "Interpolation summary", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            GH_Structure<GH_Number> trajectoryTree = null;
            int subs = 10;
            int methodInt = 0;

            // Without a trajectory the solve stops, and both outputs stay empty.
            if (!DA.GetDataTree(0, out trajectoryTree)) return;
            DA.GetData(1, ref subs);
            DA.GetData(2, ref methodInt);

            try
            {
                var rawList = new List<double[]>();
                // Walks the paths in the order the tree stores them; each branch becomes one
                // double[] whose length is that waypoint's joint count.
                foreach (GH_Path p in trajectoryTree.Paths)
                {
                    var list = trajectoryTree.get_Branch(p);
                    double[] vals = new double[list.Count];
                    // Every item is cast to GH_Number; an item of another type throws, and the
                    // catch below reports it.
                    for (int i = 0; i < list.Count; i++) vals[i] = ((GH_Number)list[i]).Value;
                    rawList.Add(vals);
                }

                // Interpolation needs a segment to fill, so one waypoint or an empty tree gives
                // only a warning and a log line.
                if (rawList.Count < 2)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Need at least 2 waypoints to interpolate.");
                    DA.SetData(1, "Need ≥2 waypoints.");
                    return;
                }

                List<double[]> result;
                string methodName;
                if (methodInt == 1)
                {
                    result = TrajectoryInterpolator.LinearInterpolate(rawList, subs);
                    methodName = "Linear";
                }
                else
                {
                    result = TrajectoryInterpolator.CubicInterpolate(rawList, subs);
                    methodName = "Cubic Spline";
                }

                var outTree = new GH_Structure<GH_Number>();
                // Output paths are renumbered {0}, {1}, … from the result index, so the input's
                // path values are not kept.
                for (int i = 0; i < result.Count; i++)
                {
                    var p = new GH_Path(i);
                    for (int j = 0; j < result[i].Length; j++)
                        outTree.Append(new GH_Number(result[i][j]), p);
                }

                DA.SetDataTree(0, outTree);
                // Example: 3 waypoints in, cubic, subs = 10 gives "Cubic Spline: 3 → n waypoints
                // (×10 subdivisions)", where n is whatever count the interpolator returns.
                DA.SetData(1, $"{methodName}: {rawList.Count} → {result.Count} waypoints (×{subs} subdivisions)");
            }
            catch (Exception ex)
            {
                // Any exception from reading or interpolating becomes an error balloon and a log
                // message; output 0 is left unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message);
                DA.SetData(1, "Error: " + ex.Message);
            }
        }

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                if (_cachedIcon == null)
                {
                    // The working bitmap is disposed when this block ends, so the drawn image is
                    // kept through Clone, which gives the cache its own copy.
                    using var bmp = new System.Drawing.Bitmap(24, 24);
                    try
                    {
                        using (var g = System.Drawing.Graphics.FromImage(bmp))
                        {
                            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                            g.Clear(System.Drawing.Color.Transparent);

                            // Grey dashed waypoints (sparse trajectory)
                            var dashed = System.Drawing.Color.FromArgb(255, 120, 130, 150);
                            using (var pen = new System.Drawing.Pen(dashed, 1f))
                            {
                                pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                                // Two dashed segments join the three waypoint positions; the
                                // Bézier below starts and ends at the same outer points.
                                g.DrawLine(pen, 3, 18, 12, 6);
                                g.DrawLine(pen, 12, 6, 21, 15);
                            }

                            // Teal bezier curve (smooth interpolation)
                            var teal = System.Drawing.Color.FromArgb(255, 60, 180, 160);
                            using (var pen = new System.Drawing.Pen(teal, 2f))
                            {
                                g.DrawBezier(pen,
                                    new System.Drawing.PointF(3, 18),
                                    new System.Drawing.PointF(9, 6),
                                    new System.Drawing.PointF(15, 6),
                                    new System.Drawing.PointF(21, 15));
                            }

                            // Waypoint dots
                            g.FillEllipse(System.Drawing.Brushes.OrangeRed, 1, 16, 4, 4);
                            g.FillEllipse(System.Drawing.Brushes.OrangeRed, 10, 4, 4, 4);
                            g.FillEllipse(System.Drawing.Brushes.OrangeRed, 19, 13, 4, 4);

                            // The cache is only assigned after every drawing step succeeds.
                            _cachedIcon = (System.Drawing.Bitmap)bmp.Clone();
                        }
                    }
                    catch
                    {
                        // If any drawing step throws, the icon is instead decoded from this
                        // embedded base64 image.
                        var icoB64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAADEElEQVR4nK2UW0hUURTHz3njaOM4fuF3ERohhDEbCdJaBFGtpG0QgejKLAksF5UuWgQRQhsLKoSC1JRqEYla+NGgJolBDDb5kZbpmPkxo77R93HvifveOI6pIdKfy/Duvef93v/cOeciEcH/kLTrNwmIEQtNcXeOCAgBd+qICHROocHXvsiJI+Cc4rvjfizrKyZ3WxDjhAgREoaGhMBJUCSU/OpSQUdp4/fWVaYQiC9EbEexSLiq88aBmc5h/7KqOTMc53JTDibZAKRlPVDQVaqR3n6qNi7SYaa5xRnpnCIkfDM4V/TUo3A4eiA2OTqm78SDmUnX0m6X7Dn7VTa+POk6/SQpKsE0aB7FBOuNE9LBnCorfVbwakRWdiL7KbiJW1z99r336Yn9VYtOxIf+4COZi19QGkM4FpcUzB0VvH/VMmYtffOO2+iPXBqqJ6P5orbXO2TL1nog0tk7ZAOKcGCffimYvd115OUJEis50znSu3/r8wFafW9hd6WjIu+upufT8Z033RMj+3yBztaRpKO1GD+NcY5yLv5ybo7DnOj47fKKtSCel7MWoo8IVUEUCRg5hIBPtXVTgcmfDpxnDeTCEkXjwqUvHWy90Tn8kIllVo6+6qjsmwsOCIHNe2TyWerOXcc6El3VxY+ZXlzgJp0RU8fpbetUHYXotLliQFkQCqO37VZyXJiFyovD6R0ACirXGIIiyJICS/HTvgtI7vogoii7YIuI1BLdXnlxQzucmi9UNbbTOMraQCDIT9+TstdcN/Db6A0Ig8dQ8OJ8eH3Uo1U5GNGwSrnWpyAagICexzbNgZhMEmfsdI768TAca/bGZEi40xsns+LF5ZVbWEEV7SwRgMTJxewP5WbGwA0mGBWeGHYDcXtn0KAkagG9Fn5U1Z7o9ZPBfQvGTHBOZZLcOTgfMYxKOAGDSryga358QJcK2OqBwoXGsCJDqsHpmBAhEagbJv6KnxkUmx1h35AhE9QFAdootoHGTHbxGVEayyuJtETuhhLSsMiJwRFl2f2dv1vpVuwsgrVUjAPwBGoZu4akockMAAAAASUVORK5CYII=";
                        // The stream stays open, since a GDI+ bitmap loaded from a stream needs
                        // that stream for the bitmap's lifetime.
                        var ms = new System.IO.MemoryStream(Convert.FromBase64String(icoB64));
                        _cachedIcon = new System.Drawing.Bitmap(ms);
                    }
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper uses this id to match the component in saved definitions, so changing it
        /// stops existing files from finding this component.
        /// </summary>
        public override Guid ComponentGuid => new Guid("D4E5F6A7-B8C9-0D1E-2F3A-4B5C6D7E8F9A");
    }
}
