/*
 * Samples every combination of the robot's joint values, runs forward kinematics on each in
 * parallel, and turns the resulting tool positions into a coloured point cloud plus a flat
 * outline. SolveInstance parses the URDF, builds a sample list per joint, decodes each combination
 * index into joint values, then thins the cloud twice: first by rounding to a 1-unit grid, then by
 * averaging into a coarser voxel grid whose cells carry a distance-based heat value. The results
 * go into instance fields that DrawViewportWires reads on each redraw. The viewport therefore
 * shows what the last completed run produced until run is switched off, which clears it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Beltelor.Core.Parsers;
using Beltelor.Core.Models;
using Beltelor.Grasshopper.Helpers;

namespace Beltelor.Grasshopper.Components
{
    public class ReachabilityMapComponent : GH_Component
    {
        /// <summary>
        /// These are set together at the end of a completed run and cleared together when run is
        /// false; DrawViewportWires draws nothing while they are null.
        /// </summary>
        private List<Point3d> _previewPoints;
        private List<Color> _previewColors;
        private Polyline _boundary;
        /// <summary>
        /// Static, so one built icon is shared by every instance of this component.
        /// </summary>
        private static Bitmap _cachedIcon;
        /// <summary>
        /// Defaults match the pointSize and opacity inputs; SolveInstance overwrites both with
        /// clamped values on every solve that gets a urdf path, even when run is false.
        /// </summary>
        private int _pointSize = 4;
        private double _pointOpacity = 0.85;

        public ReachabilityMapComponent()
            : base("Beltelor Workspace Map", "Px-WorkMap",
                "Shows where the robot can actually reach, as a coloured cloud of points plus an outline of the area it covers.\n\nUse it to decide where to put your workpiece before committing to a setup. Higher 'steps' means a more accurate picture and a longer wait.",
                "Beltelor", "Kinematics")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("urdfPath", "urdf", "Path to .urdf file", GH_ParamAccess.item);
            pManager.AddIntegerParameter("steps", "steps", "Samples per joint axis (default 8). 0°/home and both joint limits are always included so full extension is captured.", GH_ParamAccess.item, 8);
            pManager.AddGenericParameter("tool", "tool", "Optional ToolData (TCP offset)", GH_ParamAccess.item);
            pManager.AddBooleanParameter("run", "run", "Toggle to run calculation", GH_ParamAccess.item, false);
            pManager.AddIntegerParameter("pointSize", "ptSize", "Point dot size in viewport (default 4).", GH_ParamAccess.item, 4);
            pManager.AddNumberParameter("density", "density", "How much of the workspace to sample, 0.01 to 1.0. Lower is faster and rougher — handy while you are still moving things around", GH_ParamAccess.item, 1.0);
            pManager.AddNumberParameter("cellSize", "cell", "Cloud spacing in mm — points are downsampled to a uniform grid (0 = auto, ~1/50 of reach).", GH_ParamAccess.item, 0.0);
            pManager.AddNumberParameter("opacity", "opacity", "Point opacity 0..1 (default 0.85).", GH_ParamAccess.item, 0.85);
            // urdf and run stay required; leaving urdf empty makes SolveInstance return before
            // anything else happens.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddPointParameter("points", "points", "Reachable EEF positions", GH_ParamAccess.list);
            pManager.AddColourParameter("colors", "colors", "Heatmap colors (blue=near, red=far)", GH_ParamAccess.list);
            pManager.AddCurveParameter("boundary", "boundary", "Outline of the area the robot can reach, as a closed curve — useful as a guide when placing a part or a table", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            string urdfPath = string.Empty;
            int steps = 8;
            bool run = false;
            ToolData tool = null;
            int pointSize = 4;
            double density = 1.0;
            double cellSize = 0.0;
            double opacity = 0.85;
            
            // Without a path the solve ends here, before the preview fields are touched, so any
            // earlier preview stays on screen.
            if (!DA.GetData(0, ref urdfPath)) return;
            DA.GetData(1, ref steps);
            
            tool = Helpers.ToolInput.Read(this, DA, 2);
            
            DA.GetData(3, ref run);
            DA.GetData(4, ref pointSize);
            DA.GetData(5, ref density);
            DA.GetData(6, ref cellSize);
            DA.GetData(7, ref opacity);
            
            // Clamping examples: density 1.5 becomes 1.0, pointSize 0 becomes 1, opacity 0.02
            // becomes 0.1.
            density = Math.Max(0.01, Math.Min(1.0, density));
            _pointSize = Math.Max(1, Math.Min(15, pointSize));
            _pointOpacity = Math.Max(0.1, Math.Min(1.0, opacity));
            
            // Clearing the preview here is what empties the viewport when run is switched off.
            if (!run)
            {
                _previewPoints = null;
                _previewColors = null;
                _boundary = null;
                return;
            }
            
            // --- CLAMP INPUTS ---
            if (steps < 2) steps = 2;
            // Steps are limited to 2..20 because the work is the product of the per-joint sample
            // counts: six joints at 8 steps, each spanning zero without hitting it, give 9^6 =
            // 531,441 forward-kinematics calls.
            if (steps > 20) steps = 20;
            
            // --- PARSE URDF ---
            RobotChain chain;
            try 
            { 
                chain = URDFParser.Parse(urdfPath); 
            }
            catch (Exception e) 
            { 
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "URDF error: " + e.Message); 
                return; 
            }
            
            int dof = chain.DOF;
            if (dof == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Robot has 0 DOF.");
                return;
            }
            
            // Always include home (0°) + both limits for every joint.
            var jointSamples = new double[dof][];
            var counts = new int[dof];
            // Samples run from LimitLower to LimitUpper in equal steps with both ends included (k
            // = 0 gives lo, k = steps - 1 gives hi). The SortedSet drops duplicates and keeps the
            // values ascending, and zero is added when it lies inside the limits. Example: lo =
            // -90, hi = 90, steps = 4 gives -90, -30, 30 and 90, plus 0, so five samples. If lo
            // equals hi, every sample collapses to one value.
            for (var j = 0; j < dof; j++)
            {
                double lo = chain.ActiveJoints[j].LimitLower;
                double hi = chain.ActiveJoints[j].LimitUpper;
                var samples = new SortedSet<double>();
                for (var k = 0; k < steps; k++)
                    samples.Add(lo + (hi - lo) * k / (steps - 1));
                if (lo <= 0 && 0 <= hi) samples.Add(0.0);
                jointSamples[j] = samples.ToArray();
                counts[j] = jointSamples[j].Length;
            }
            
            // Total number of joint-value combinations; each index in [0, combinations) names
            // exactly one of them.
            long combinations = 1;
            for (var i = 0; i < dof; i++) combinations *= counts[i];
            
            const int MAX_GRID_SIZE = 250;
            
            // --- WORKSPACE MAP GENERATION ---
            var pointBag = new ConcurrentBag<Point3d>();
            double gridCell = 1.0;
            
            // Each combination is evaluated independently on the thread pool, with chain and tool
            // shared by all iterations; results go into a ConcurrentBag because List is not
            // thread-safe.
            Parallel.For(0, combinations, combo => 
            {
                // Density thinning is deterministic. The index is multiplied with 64-bit unsigned
                // wrap-around, its remainder mod 10,000,000 is scaled to [0, 1), and the
                // combination is skipped when that fraction exceeds density. The same indices
                // therefore survive every run with the same inputs.
                if (density < 1.0)
                {
                    ulong h = (ulong)combo * 0x9E3779B97F4A7C15UL + 123456789UL;
                    double frac = ((double)(h % 10_000_000UL)) / 10_000_000.0;
                    if (frac > density) return;
                }
                
                // Mixed-radix decode with the last joint varying fastest. Example: counts {3, 5}
                // and combo 7 give joint 1 the sample 7 % 5 = 2, pass on the remainder 1, and give
                // joint 0 the sample 1 % 3 = 1.
                var jointVals = new List<double>(new double[dof]);
                long remCombo = combo;
                for (var d = dof - 1; d >= 0; d--)
                {
                    int count = counts[d];
                    int sel = (int)(remCombo % count);
                    remCombo /= count;
                    jointVals[d] = jointSamples[d][sel];
                }
                
                // With a tool, the FK plane is moved to the tool centre point, so the cloud shows
                // TCP positions rather than the chain's end frame.
                var plane = chain.ComputeFK(jointVals);
                if (tool != null) plane = tool.T0CFToTCF(plane);
                
                Point3d p = plane.Origin;
                // The bag's enumeration order is not fixed, so which point survives the rounding
                // step below can change between runs.
                pointBag.Add(p);
            });
            
            // --- UNIFORM 3D GRID DOWNSAMPLE ---
            var seen = new HashSet<(long, long, long)>();   // the cell itself: no two cells share a key
            var unique = new List<Point3d>();
            // First pass: coordinates are rounded to whole units, and later points landing on an
            // already seen key are dropped. Example: x = 9.6 and x = 10.4 with the same y and z
            // both round to 10, so only the first one enumerated reaches the voxel pass.
            foreach (var p in pointBag)
            {
                long gx = (long)Math.Round(p.X / gridCell);
                long gy = (long)Math.Round(p.Y / gridCell);
                long gz = (long)Math.Round(p.Z / gridCell);
                if (seen.Add((gx, gy, gz))) unique.Add(p);
            }
            
            // The bag is empty only when density filtering skipped every combination; the previous
            // preview is left in place.
            if (unique.Count == 0)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "No workspace points generated.");
                return;
            }
            
            // Distances are measured from the robot base at the home pose.
            Point3d baseOrigin = chain.BaseTransform * Point3d.Origin;
            double maxDist = 0, minDist = double.MaxValue;
            
            // Calculate min/max reach distances from down-sampled points
            var rawD = new double[unique.Count];
            for (int i = 0; i < unique.Count; i++)
            {
                rawD[i] = unique[i].DistanceTo(baseOrigin);
                if (rawD[i] > maxDist) maxDist = rawD[i];
                if (rawD[i] < minDist) minDist = rawD[i];
            }
            
            // A range under 0.001 means all points are about equally far away; using 1.0 avoids
            // dividing by nearly zero and gives every point t near 0, so the cloud renders blue.
            double range = maxDist - minDist;
            if (range < 0.001) range = 1.0;
            
            // The largest bounding-box side, not a radius, stands in for reach; a value under 1 is
            // raised to 1.
            var bbox = new BoundingBox(unique);
            double maxReach = Math.Max(bbox.Diagonal.X, Math.Max(bbox.Diagonal.Y, bbox.Diagonal.Z));
            if (maxReach < 1.0) maxReach = 1.0;
            
            // Auto cell is ~1/50 of max reach, capped so the voxel grid never
            // exceeds MAX_GRID_SIZE cells per axis.
            double cell = cellSize;
            // Example: a cloud 2000 wide with cell 0 gives 2000 / 50 = 40. A user value of 2 is
            // raised to 2000 / 250 = 8. No cell goes below 0.5.
            if (cell <= 0) cell = maxReach / 50.0;
            cell = Math.Max(cell, maxReach / MAX_GRID_SIZE);
            cell = Math.Max(cell, 0.5);
            
            // Cap the point count in memory and in the viewport: merge into a
            // uniform grid, averaging position and heat per cell.
            var merged = new Dictionary<(int gx, int gy, int gz), double[]>();
            for (int i = 0; i < unique.Count; i++)
            {
                var p = unique[i];
                int gx = (int)Math.Floor(p.X / cell);
                int gy = (int)Math.Floor(p.Y / cell);
                int gz = (int)Math.Floor(p.Z / cell);
                var k = (gx, gy, gz);
                if (!merged.TryGetValue(k, out var a))
                {
                    a = new double[] { 0, 0, 0, 0, 0 };
                    merged[k] = a;
                }
                // Normalised reach: 0 at the nearest point, 1 at the farthest.
                double t = (rawD[i] - minDist) / range;
                a[0] += p.X; a[1] += p.Y; a[2] += p.Z;
                a[3] += t;
                a[4]++;
            }
            
            var mergedPoints = new List<Point3d>(merged.Count);
            var mergedColors = new List<Color>(merged.Count);
            foreach (var a in merged.Values)
            {
                // Every entry was incremented at least once, so a[4] is never zero; each cell's
                // point and colour are the averages of everything that fell into it.
                double invN = 1.0 / a[4];
                mergedPoints.Add(new Point3d(a[0] * invN, a[1] * invN, a[2] * invN));
                mergedColors.Add(HeatmapColor(a[3] * invN));
            }
            
            // --- COMPUTE 2D CONVEX HULL / WORKSPACE OUTLINE ---
            Polyline outline = ComputeConvexHull2D(mergedPoints);
            
            _previewPoints = mergedPoints;
            _previewColors = mergedColors;
            _boundary = outline;
            
            DA.SetDataList(0, mergedPoints);
            DA.SetDataList(1, mergedColors);
            
            // Boundary becomes a PolylineCurve for Grasshopper
            if (outline != null && outline.Count > 2)
            {
                DA.SetData(2, new PolylineCurve(outline));
            }
            
            // The closing point repeats the first, so Count - 1 is the number of hull sides.
            Message = $"{mergedPoints.Count} pts ({unique.Count} raw), {(outline != null ? outline.Count - 1 : 0)}-sided hull";
        }

        // --- HELPER: HEATMAP COLORS (blue = near, red = far) ---
        private static Color HeatmapColor(double t)
        {
            // Four linear segments of width 0.25 run from blue to cyan, cyan to green, green to
            // yellow and yellow to red. Example: t = 0.6 falls in the third segment with frac =
            // 0.4, giving (102, 255, 0). Alpha 200 is kept in the colour output, and the viewport
            // replaces it with the opacity input.
            t = Math.Max(0.0, Math.Min(1.0, t)); // Clamp t to [0, 1]
            
            int r, g, b;
            
            if (t < 0.25) 
            { 
                // Blue -> Cyan transition
                double frac = t / 0.25; 
                r = 0; 
                g = (int)(255 * frac); 
                b = 255; 
            }
            else if (t < 0.5) 
            { 
                // Cyan -> Green transition
                double frac = (t - 0.25) / 0.25; 
                r = 0; 
                g = 255; 
                b = (int)(255 * (1 - frac)); 
            }
            else if (t < 0.75) 
            { 
                // Green -> Yellow transition
                double frac = (t - 0.5) / 0.25; 
                r = (int)(255 * frac); 
                g = 255; 
                b = 0; 
            }
            else 
            { 
                // Yellow -> Red transition
                double frac = (t - 0.75) / 0.25; 
                r = 255; 
                g = (int)(255 * (1 - frac)); 
                b = 0; 
            }
            
            return Color.FromArgb(200, r, g, b);
        }

        // --- HELPER: 2D CONVEX HULL (JARVIS MARCH / GIFT WRAPPING) ---
        private static Polyline ComputeConvexHull2D(List<Point3d> points3d)
        {
            // Gift wrapping in the XY plane starts at the lowest-X point (lowest Y on ties). It
            // then repeatedly picks the point that has every other point on its left, taking the
            // farthest among collinear candidates so points in the middle of an edge are skipped.
            // This walks the hull counterclockwise back to the start.
            if (points3d.Count < 3) return null;
            
            // Project 3D points to 2D (XY plane), keeping track of Z average for height
            var points2d = new List<Point2d>();
            // Mean Z of all points; the flat outline is placed at this height.
            double avgZ = 0;
            foreach (var p in points3d)
            {
                points2d.Add(new Point2d(p.X, p.Y));
                avgZ += p.Z;
            }
            avgZ /= points3d.Count;

            if (points2d.Count < 3) return null;

            // Find leftmost start point
            int leftmost = 0;
            for (int i = 1; i < points2d.Count; i++)
            {
                if (points2d[i].X < points2d[leftmost].X || 
                    (points2d[i].X == points2d[leftmost].X && points2d[i].Y < points2d[leftmost].Y))
                {
                    leftmost = i;
                }
            }

            var hullIndices = new List<int>();
            int p0 = leftmost;
            // Caps the walk at min(point count, 500) vertices; if the cap is reached before
            // returning to the start, the outline is closed from the vertices collected so far.
            int loopGuard = Math.Min(points2d.Count, 500);
            
            do
            {
                hullIndices.Add(p0);
                int q = 0;
                for (int i = 1; i < points2d.Count; i++)
                {
                    // q starts at index 0; when that is the current vertex, it is replaced by the
                    // next index so the candidate is never the vertex itself.
                    if (q == p0) { q = i; continue; }
                    double val = CrossProduct2D(points2d[p0], points2d[q], points2d[i]);
                    // A negative cross product means point i lies right of the line from p0 to q,
                    // so i becomes the candidate.
                    if (val < 0)
                    {
                        q = i;
                    }
                    else if (val == 0)
                    {
                        double dq = DistSq(points2d[p0], points2d[q]);
                        double di = DistSq(points2d[p0], points2d[i]);
                        if (di > dq) q = i;
                    }
                }
                p0 = q;
            } while (p0 != leftmost && hullIndices.Count < loopGuard);

            if (hullIndices.Count < 3) return null;

            // Convert back to 3D points with average Z height
            var hull3d = new List<Point3d>();
            foreach (int idx in hullIndices)
            {
                var p2 = points2d[idx];
                hull3d.Add(new Point3d(p2.X, p2.Y, avgZ));
            }
            hull3d.Add(hull3d[0]); // Close the polyline loop
            
            return new Polyline(hull3d);
        }

        /// <summary>
        /// Positive when B is left of the direction from O to A, negative when it is right, zero
        /// when the points are collinear.
        /// </summary>
        private static double CrossProduct2D(Point2d O, Point2d A, Point2d B)
        {
            return (A.X - O.X) * (B.Y - O.Y) - (A.Y - O.Y) * (B.X - O.X);
        }
        
        private static double DistSq(Point2d p1, Point2d p2)
        {
            double dx = p1.X - p2.X;
            double dy = p1.Y - p2.Y;
            return dx * dx + dy * dy;
        }

        // --- VIEWPORT RENDERING ---
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            var pts = _previewPoints;
            var cols = _previewColors;
            
            // 1. Draw point cloud dots, each in its heatmap colour at the chosen opacity.
            if (pts != null && cols != null && pts.Count == cols.Count)
            {
                // Only RGB is taken from the stored colours; alpha comes from the opacity input,
                // e.g. 0.85 gives (int)216.75 = 216.
                int alphaByte = (int)(255 * _pointOpacity);
                for (int i = 0; i < pts.Count; i++)
                {
                    Color c = cols[i];
                    args.Display.DrawPoint(pts[i], Rhino.Display.PointStyle.RoundSimple, _pointSize, Color.FromArgb(alphaByte, c.R, c.G, c.B));
                }
            }

            // 2. Draw outline hull boundary curve
            if (_boundary != null && _boundary.Count > 2)
            {
                // The outline is drawn in a fixed green at width 2, independent of the heat
                // colours.
                args.Display.DrawPolyline(_boundary, Color.FromArgb(0, 180, 60), 2);
            }
        }

        public override bool IsPreviewCapable => true;
        
        // --- GRID ICON ---
        protected override Bitmap Icon
        {
            get
            {
                // Built once and cached; later calls return the same bitmap.
                if (_cachedIcon != null) return _cachedIcon;
                
                using var bmp = new Bitmap(24, 24);
                try
                {
                    using (var g = Graphics.FromImage(bmp))
                    {
                        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        g.Clear(Color.Transparent);
                        
                        using (var penFrame = new Pen(Color.FromArgb(255, 120, 130, 150), 1.5f))
                        {
                            g.DrawRectangle(penFrame, 3, 3, 18, 18);
                            g.DrawLine(penFrame, 9, 3, 9, 21);
                            g.DrawLine(penFrame, 15, 3, 15, 21);
                            g.DrawLine(penFrame, 3, 9, 21, 9);
                            g.DrawLine(penFrame, 3, 15, 21, 15);
                        }
                        
                        // Coloured nodes in heatmap tones:
                        g.FillEllipse(Brushes.OrangeRed, 5, 5, 4, 4);
                        g.FillEllipse(Brushes.Gold, 11, 5, 4, 4);
                        g.FillEllipse(Brushes.YellowGreen, 17, 11, 4, 4);
                        g.FillEllipse(Brushes.DeepSkyBlue, 11, 17, 4, 4);
                        
                        // Cloned because bmp is disposed when the getter returns; the copy is what
                        // gets cached.
                        _cachedIcon = (Bitmap)bmp.Clone();
                    }
                }
                catch
                {
                    // If drawing fails, an embedded PNG is decoded instead; a GDI+ Bitmap built
                    // from a stream needs that stream for the image's lifetime, so it is left
                    // open.
                    string b64 = "iVBORw0KGgoAAAANSUhEUgAAABgAAAAYCAIAAABvFaqvAAADk0lEQVR4nM2UX0xTVxzHf+f2D70VaoFioLQWijoYjIrzT4z7RzBTosYsW+bDsrg9zJftZdvDEvfo05Il6LZkEVATIcbE4VBI1GQbSlTAB6RdoczVe6W9FoZYWlq5pb33/JZ7b60o4JLFB383N+fc8/v+Pufcc87vRxARXoTpn+ND1QC0mYhmK4nJsiuiiAyhALolHpkiwyyHWwaESAlhAODvUHpy+q4oTiOAmV1TVlK13mVcLHgeCFEmRDc8NusfbyvOP7e26I7VnACEmFgQim54mPywruazTTXWpaynQJRShmEu/j4EqUNN9b5VBgARIKPukhGAhUcS/DbiAfb4/qZtmngZkObo7btlhT1veGYgohNmKn3xBiHtBACnMVS/eqTcxoGdXveumYXefY1bFrOyIKrsIfiDcT7w5r4d/jTH9gnNx0Of9vMND4U8oLR4beZt9+1DzlON5ZeMVeLFG/Xu6mt161dTCgxDnhw/IZRSndff/v4mP0b0fwjN34x+6+t3589xu2slawHbM5g5P7Yj+JbjO4Bd7IV3Pb6u4RM1VV8zRNYOV1kYIhKiuzeZtrFnTQYSeVDRFjro6698p8AX+KX0UvvWLz7WT/Q6dhaN+forWsOfRB5UmAzEZj47MZkmRKf9UxYEAPeneEfRHRDxzznPVb7BMst1/rjObrf/0HHz+7Zblwcip1sqrXH+KtfgndsIIjoK/7o/xeXCta1SevPilIVNQBrCC66oYNxaK5WX2X/quDHknfj154Nmk6HEVrK9Xp4VjOEFF6WPw9OX7JuC14OlsrtDRXC8iOzqbr94feZz7sG/9OmYOE3nMPVW1CDCUHbaIzKJWiogEMFHrtjbGbz0Zd4iGX2Xi0ZVVkQrDsmdL8srwy/TMbEvUFQAiCik/9oFk6+WJSUS/0taUMENAcv/2jmsDIwAwODrV2eKn4xkdDlH3lua1kSpbKUtEa93iug7i2IecQrTc/F5ABE9zfdxNxN2B5xMfC6XNbQkACBOJyOFtm7RfOKClEvUmGvrfpJM1McOsABQqPzvHfwMHd3efPHdbKaqpXhG0JSFitROKVVYiIhGpxcuAuLVuzdSnQklrJwB9akE3+l23OrayrbF2XV3MErHiGsNW2QD4opGndRgxGY2mcnl7+dvQ2uGeX/AAIFIRth2PP9yQwmwH8F9uSGb2m0KpX1mMHDh21pavkfJN9lMrv/r/Lf/PNqpqJibWDuEAAAAASUVORK5CYII=";
                    byte[] bytes = Convert.FromBase64String(b64);
                    var ms = new MemoryStream(bytes);
                    _cachedIcon = new Bitmap(ms);
                }
                return _cachedIcon;
            }
        }

        /// <summary>
        /// Grasshopper identifies the component by this GUID in saved files, so changing it orphans
        /// existing instances.
        /// </summary>
        public override Guid ComponentGuid => new Guid("B56A0D91-E27F-485D-A142-4D3AF8E925CC");
    }
}
