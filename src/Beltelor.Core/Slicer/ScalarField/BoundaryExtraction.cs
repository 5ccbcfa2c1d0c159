using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using MathNet.Numerics.LinearAlgebra;
using Rhino.Geometry;
using Beltelor.Slicer.Slicers;

namespace Beltelor.Slicer.ScalarField
{
    /// <summary>What BoundaryExtraction finds: the two ends, the field between them and how it was read.</summary>
    public class BoundaryResult
    {
        public Curve LowBoundary { get; set; }
        public Curve HighBoundary { get; set; }
        /// <summary>
        /// Preview contours at the levels strictly between the two boundaries.
        /// </summary>
        public List<Curve> AllContours { get; } = new List<Curve>();
        /// <summary>
        /// The given spine, or one through the centres of the field's contours.
        /// </summary>
        public Curve Spine { get; set; }
        /// <summary>The field mesh coloured blue (0) to red (1); only when asked to visualise.</summary>
        public Mesh ScalarFieldMesh { get; set; }
        /// <summary>
        /// Unit, pointing from the low end to the high end.
        /// </summary>
        public Vector3d Axis { get; set; }
        /// <summary>
        /// False exactly when Info ends with a "Not valid" reason. The field and boundaries may
        /// still be filled.
        /// </summary>
        public bool Valid { get; set; }
        public string Info { get; set; }
        /// <summary>The welded copy of the input the Field is indexed to.</summary>
        public Mesh FieldMesh { get; set; }
        public List<double> Field { get; set; }
    }

    /// <summary>
    /// Finds the low (base, large) and high (tip) ends of a tube, horn or tapered shape through a per-vertex field over
    /// a welded copy of the mesh, 0 at the low end and 1 at the high one; the boundaries and preview contours are its level lines.
    /// </summary>
    public static class BoundaryExtraction
    {
        /// <summary>
        /// The order matches the method numbers 0 to 4 checked in Extract.
        /// </summary>
        public enum Method { Auto, NakedEdge, GeodesicBoundary, SpineFollowing, Harmonic }

        private const double Tolerance = 1e-6, Eps = 1e-9;

        /// <summary>
        /// The axis is the given one or the principal direction of the vertices, pointed from the larger end to the smaller.
        /// An end is the open boundary loops reaching within threshold (a fraction of the length along the axis) of that end
        /// of the axis, else the vertices within threshold of it; seeds instead make an end of the vertices near them
        /// (Harmonic only). NakedEdge: harmonic field between the open loops at either end (it needs both). GeodesicBoundary:
        /// the distance along the edges from the low end, scaled to 1 at the farthest vertex; the high boundary is where
        /// the last threshold of it begins. SpineFollowing: the position along the spine (given, or through the centres of
        /// the harmonic field's contours) of each vertex's closest spine point, the boundaries threshold in from either end.
        /// Harmonic: the Laplace equation solved with the low end at 0 and the high end at 1. Auto: NakedEdge for two or
        /// more open loops, GeodesicBoundary for one, Harmonic for a closed mesh. The input mesh is not changed.
        /// </summary>
        public static BoundaryResult Extract(Mesh mesh, int method, Curve spine, Vector3d axis, double threshold, int contourCount,
            List<Point3d> seedLow, List<Point3d> seedHigh, bool visualize)
        {
            if (mesh == null || !mesh.IsValid) throw new ArgumentException("A valid mesh is needed.");
            if (method < 0 || method > 4) throw new ArgumentException("Method must be 0 (Auto) to 4 (Harmonic).");
            var result = new BoundaryResult();
            var info = new List<string>();
            // Only the copy is triangulated and welded.
            var m = mesh.DuplicateMesh();
            m.Faces.ConvertQuadsToTriangles();
            // An angle of π welds at every crease, so vertices sharing a position become one.
            m.Weld(Math.PI);
            m.RebuildNormals();
            var g = new MeshGraph(m);
            int n = g.Points.Length;

            // Axis and each node's position along it; without a given axis the larger end is put low.
            var centre = Point3d.Origin;
            foreach (var p in g.Points) centre += p;
            centre /= n;
            // An invalid or zero axis falls back to the principal direction.
            bool given = axis.IsValid && axis.Unitize();
            if (!given) axis = Principal(g.Points, centre);
            var t = g.Points.Select(p => (p - centre) * axis).ToArray();
            // Example: threshold 0.1 over t from -50 to 50 gives band 10, so the low end is t ≤
            // -40.
            double tMin = t.Min(), tMax = t.Max(), band = threshold * (tMax - tMin);
            List<int> Band(bool low) => Enumerable.Range(0, n).Where(i => low ? t[i] <= tMin + band : t[i] >= tMax - band).ToList();
            double Radius(List<int> nodes) => nodes.Average(i => (g.Points[i] - centre - t[i] * axis).Length);
            // Radius is the mean distance from the axis. The axis flips only if the high end is
            // wider by more than a relative 1e-6, and a given axis never flips.
            if (!given && Radius(Band(false)) > Radius(Band(true)) * (1 + 1e-6))
            {
                axis = -axis;
                // Negating t swaps its extremes, so tMin and tMax are exchanged too.
                for (int i = 0; i < n; i++) t[i] = -t[i];
                (tMin, tMax) = (-tMax, -tMin);
            }
            result.Axis = axis;

            var loops = g.NakedLoops();
            // A loop with any node in a band belongs wholly to that end. A loop reaching both
            // bands makes the ends overlap.
            var lowLoops = loops.Where(l => l.Any(i => t[i] <= tMin + band)).SelectMany(l => l).ToList();
            var highLoops = loops.Where(l => l.Any(i => t[i] >= tMax - band)).SelectMany(l => l).ToList();
            var low = lowLoops.Count > 0 ? lowLoops : Band(true);
            var high = highLoops.Count > 0 ? highLoops : Band(false);
            var chosen = (Method)method;
            if (chosen == Method.Auto)
                chosen = loops.Count >= 2 ? Method.NakedEdge : loops.Count == 1 ? Method.GeodesicBoundary : Method.Harmonic;
            if (chosen == Method.Harmonic)
            {
                // Seeds apply only to Harmonic, whether chosen directly or reached through Auto.
                // Here band is a distance, not a fraction.
                if (seedLow != null) low = Near(g, seedLow, band);
                if (seedHigh != null) high = Near(g, seedHigh, band);
            }
            info.Add($"Method: {chosen}{((Method)method == Method.Auto ? " (Auto)" : "")}");
            info.Add($"Mesh: {n} welded vertices, {m.Faces.Count} faces, {loops.Count} open boundary loop(s)");
            info.Add(string.Format(CultureInfo.InvariantCulture, "Axis: {0:0.###},{1:0.###},{2:0.###} ({3})", axis.X, axis.Y, axis.Z, given ? "given" : "PCA"));

            double[] u = null;
            double lowLevel = Eps, highLevel = 1 - Eps;
            string fail = null;
            // A node fixed at both 0 and 1 leaves no harmonic field.
            bool overlap = low.Intersect(high).Any();
            switch (chosen)
            {
                case Method.NakedEdge:
                    // If both ends exist but overlap, u stays null and the overlap message below
                    // applies.
                    if (lowLoops.Count == 0 || highLoops.Count == 0) fail = $"NakedEdge needs open boundary loops at both ends; this mesh has {loops.Count} open loop(s).";
                    else if (!overlap) u = g.Harmonic(low, high);
                    break;
                case Method.GeodesicBoundary:
                    var d = g.Distances(low.ToDictionary(i => i, i => 0.0));
                    double far = d.Where(x => !double.IsInfinity(x)).Max();
                    // Nodes not reached from the low end get 1. If the farthest reachable distance
                    // is 0, every value is 0.
                    u = d.Select(x => double.IsInfinity(x) ? 1.0 : far > 0 ? x / far : 0.0).ToArray();
                    // Example: threshold 0.1 puts the high boundary at field 0.9.
                    highLevel = 1 - threshold;
                    break;
                case Method.SpineFollowing:
                    // Without a spine, the guide comes from a harmonic field, which overlap rules
                    // out.
                    if (spine == null && overlap) break;
                    // 256 segments give 257 points, including both ends.
                    var guide = spine != null ? spine.DivideByCount(256, true).Select(spine.PointAt).ToList()
                        : Centres(m, g.ToVertices(g.Harmonic(low, high)), Levels(Eps, 1 - Eps, contourCount));
                    if (guide.Count < 2) { fail = "No spine to follow."; break; }
                    if (spine == null) result.Spine = new PolylineCurve(guide);
                    var s = g.Points.Select(p => AlongPolyline(guide, p)).ToArray();
                    double s0 = s.Min(), s1 = s.Max();
                    // Example: with s from 5 to 105, a vertex at 55 gets 0.5.
                    u = s.Select(x => s1 > s0 ? (x - s0) / (s1 - s0) : 0.0).ToArray();
                    lowLevel = threshold;
                    highLevel = 1 - threshold;
                    break;
                default:
                    if (!overlap) u = g.Harmonic(low, high);
                    break;
            }
            if (u == null && fail == null) fail = "The low and high ends overlap; lower the threshold or move the seeds.";

            if (u != null)
            {
                var field = g.ToVertices(u);
                result.FieldMesh = m;
                result.Field = field.ToList();
                result.LowBoundary = Longest(m, field, lowLevel)?.ToPolylineCurve();
                result.HighBoundary = Longest(m, field, highLevel)?.ToPolylineCurve();
                // The boundaries found are still returned with this failure. SpineFollowing with
                // threshold 0.5 gives equal levels.
                if (!(highLevel > lowLevel)) fail = "The threshold leaves nothing between the ends.";
                else if (result.LowBoundary == null) fail = "No contour at the low end.";
                else if (result.HighBoundary == null) fail = "No contour at the high end (the shape collapses before it).";
                var levels = Levels(lowLevel, highLevel, contourCount);
                // Levels includes both boundaries, which are skipped here; contourCount 0 gives no
                // preview contours.
                foreach (var level in levels.Skip(1).Take(levels.Count - 2))
                    result.AllContours.AddRange(MeshSection.IsoContours(m, field, level, Tolerance, null).Select(c => c.ToPolylineCurve()));
                if (spine != null) result.Spine = spine;
                else if (result.Spine == null)
                {
                    var centres = Centres(m, field, levels);
                    if (centres.Count > 1) result.Spine = new PolylineCurve(centres);
                }
                if (visualize)
                {
                    result.ScalarFieldMesh = m.DuplicateMesh();
                    // Red rises as 255·x and blue as 255·(1 − x).
                    result.ScalarFieldMesh.VertexColors.SetColors(field.Select(x => Color.FromArgb((int)Math.Round(255 * x), 0, (int)Math.Round(255 * (1 - x)))).ToArray());
                }
                info.Add(string.Format(CultureInfo.InvariantCulture, "Low boundary: {0:0.##} mm at field {1:0.###}; high boundary: {2:0.##} mm at field {3:0.###}; {4} preview contours",
                    result.LowBoundary?.GetLength() ?? 0.0, lowLevel, result.HighBoundary?.GetLength() ?? 0.0, highLevel, result.AllContours.Count));
            }
            result.Valid = fail == null;
            if (fail != null) info.Add("Not valid: " + fail);
            result.Info = string.Join("\n", info);
            return result;
        }

        // Unit eigenvector of the vertices' covariance with the largest eigenvalue, its largest component made positive.
        private static Vector3d Principal(Point3d[] points, Point3d centre)
        {
            var c = new double[3, 3];
            foreach (var p in points)
            {
                var v = p - centre;
                for (int a = 0; a < 3; a++)
                    for (int b = 0; b < 3; b++) c[a, b] += v[a] * v[b];
            }
            var evd = Matrix<double>.Build.DenseOfArray(c).Evd(Symmetricity.Symmetric);
            // The symmetric decomposition gives real eigenvalues, and the largest marks the
            // direction of greatest spread.
            int k = Enumerable.Range(0, 3).OrderBy(i => evd.EigenValues[i].Real).Last();
            var axis = new Vector3d(evd.EigenVectors[0, k], evd.EigenVectors[1, k], evd.EigenVectors[2, k]);
            axis.Unitize();
            // An eigenvector's sign is arbitrary; making its largest component positive fixes it.
            double big = new[] { axis.X, axis.Y, axis.Z }.OrderBy(Math.Abs).Last();
            return big < 0 ? -axis : axis;
        }

        // Nodes within radius of a seed, and the node nearest each seed with its neighbours.
        private static List<int> Near(MeshGraph g, List<Point3d> seeds, double radius) =>
            seeds.Select(g.Nearest).SelectMany(i => g.Neighbours[i].Append(i))
                .Concat(Enumerable.Range(0, g.Points.Length).Where(i => seeds.Any(s => s.DistanceTo(g.Points[i]) <= radius))).Distinct().ToList();

        // The ends and count even steps between them.
        private static List<double> Levels(double low, double high, int count) =>
            Enumerable.Range(0, Math.Max(count, 0) + 2).Select(k => low + (high - low) * k / (Math.Max(count, 0) + 1)).ToList();

        /// <summary>
        /// Null when the level has no contour.
        /// </summary>
        private static Polyline Longest(Mesh m, double[] field, double level) =>
            MeshSection.IsoContours(m, field, level, Tolerance, null).OrderByDescending(c => c.Length).FirstOrDefault();

        // Centre of the longest contour at each level (its points without the repeated last one).
        private static List<Point3d> Centres(Mesh m, double[] field, List<double> levels)
        {
            var centres = new List<Point3d>();
            foreach (var level in levels)
            {
                var c = Longest(m, field, level);
                if (c == null) continue;
                // Leaving out the closing point stops the first point from counting twice.
                var pts = c.IsClosed ? c.Take(c.Count - 1).ToList() : c.ToList();
                var sum = Point3d.Origin;
                foreach (var p in pts) sum += p;
                centres.Add(sum / pts.Count);
            }
            return centres;
        }

        // Arc length along the polyline to its point closest to p.
        private static double AlongPolyline(List<Point3d> pts, Point3d p)
        {
            double run = 0.0, best = double.MaxValue, at = 0.0;
            for (int i = 1; i < pts.Count; i++)
            {
                var seg = new Line(pts[i - 1], pts[i]);
                var q = seg.ClosestPoint(p, true);
                // Ties keep the earlier segment. Fewer than two points give 0.
                if (q.DistanceTo(p) < best) { best = q.DistanceTo(p); at = run + pts[i - 1].DistanceTo(q); }
                run += seg.Length;
            }
            return at;
        }
    }
}
