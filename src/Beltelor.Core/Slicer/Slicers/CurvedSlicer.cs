using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;
using Beltelor.Slicer.ScalarField;

namespace Beltelor.Slicer.Slicers
{
    /// <summary>
    /// Non-planar slicing: the layers are level lines of a per-vertex field that runs from 0 at the low boundary to 1 at
    /// the high one, so they bend from the shape of one boundary into the other.
    /// </summary>
    public static class CurvedSlicer
    {
        private const double Tolerance = 1e-6;

        /// <summary>Mean distance from points spread evenly along a to the curve b.</summary>
        public static double GetAverageDistance(Curve a, Curve b)
        {
            // Uses 64 segments along a and measures from a to b only, so swapping the curves can
            // change the result.
            var ts = a?.DivideByCount(64, true);
            // A missing curve gives 0.
            if (ts == null || b == null) return 0.0;
            return ts.Average(t => DistanceTo(b, a.PointAt(t)));
        }

        /// <summary>
        /// Layers from the low boundary (field 0) to the high one (1). The field is u = dLow / (dLow + dHigh), with d the
        /// straight distance to the nearest of the boundary curves (the low / high curve and any more given), or with
        /// useGeodesic the distance along the mesh edges from the vertices nearest those curves; vertices within tolerance
        /// of a curve lie on it (u exactly 0 or 1). A given field (one value per mesh vertex) is used as it is.
        /// About span / layerHeight layers, at even steps of the field above its lowest value up to its highest; span is
        /// spineLength when positive, else the average distance between the boundaries, else the edge-path distance from
        /// the field's lowest vertices to its highest. Contours shorter than minContourLength are dropped; each point gets
        /// its mesh normal and, as up vector, the field's direction of rise.
        /// </summary>
        public static List<Layer> Slice(Mesh mesh, Curve low, Curve high, double layerHeight, bool useGeodesic,
            IEnumerable<Curve> moreLow, IEnumerable<Curve> moreHigh, double minContourLength, double spineLength, double[] field)
        {
            // Written as !(> 0) so NaN is rejected too.
            if (!(layerHeight > 0)) throw new ArgumentException("Layer height must be positive.");
            var graph = new MeshGraph(mesh);
            double[] u;
            if (field != null)
                u = graph.ToNodes(field);
            else
            {
                var dLow = Distances(graph, new[] { low }.Concat(moreLow ?? Enumerable.Empty<Curve>()), useGeodesic);
                var dHigh = Distances(graph, new[] { high }.Concat(moreHigh ?? Enumerable.Empty<Curve>()), useGeodesic);
                // Low is checked first, so a vertex within tolerance of both curves gets 0. For
                // example, dLow 3 and dHigh 1 give u = 0.75.
                u = dLow.Select((d, i) => d <= Tolerance ? 0.0 : dHigh[i] <= Tolerance ? 1.0 : d / (d + dHigh[i])).ToArray();
            }

            double lo = u.Min(), hi = u.Max();
            double span = spineLength > 0 ? spineLength
                : low != null && high != null ? GetAverageDistance(high, low)
                : FieldSpan(graph, u, lo, hi);
            // For example, span 10 and layer height 0.4 give 25 layers. There is at least one,
            // even when span is 0.
            int count = Math.Max(1, (int)Math.Round(span / layerHeight));
            var values = graph.ToVertices(u);
            var rise = graph.Gradients(u).Select(g => g.Unitize() ? g : Vector3d.ZAxis).ToArray();

            var layers = new List<Layer>();
            // A flat field (hi equal to lo) yields no layers.
            for (int k = 1; k <= count && hi > lo; k++)
            {
                // Levels run from one step above lo up to hi itself; no layer sits at lo.
                double level = lo + (hi - lo) * k / count;
                var normals = new List<List<Vector3d>>();
                // The vertex values come from the nodes, so split vertices carry equal values.
                var contours = MeshSection.IsoContours(mesh, values, level, Tolerance, normals);
                var crossings = Crossings(graph, u, rise, level);
                var layer = new Layer();
                for (int c = 0; c < contours.Count; c++)
                {
                    if (contours[c].Length < minContourLength) continue;
                    // normals[c] lines up with contours[c] because IsoContours adds normals only
                    // for the polylines it returns.
                    var points = contours[c].Select((p, i) => new PrintPoint(p, normals[c][i]) { UpVector = Rise(crossings, p) });
                    layer.Paths.Add(new PrintPath(points, contours[c].IsClosed));
                }
                // Empty layers are dropped, so a layer's index need not match its level step.
                if (layer.Paths.Count > 0) layers.Add(layer);
            }
            return layers;
        }

        private static double DistanceTo(Curve curve, Point3d p)
        {
            curve.ClosestPoint(p, out double t);
            return p.DistanceTo(curve.PointAt(t));
        }

        // Per node: the distance to the nearest curve, straight or along the edges from the nodes nearest points spread
        // along the curves (about two per mean edge length), each starting at its straight distance to its curve.
        private static double[] Distances(MeshGraph graph, IEnumerable<Curve> curves, bool geodesic)
        {
            var list = curves.Where(c => c != null).ToList();
            if (!geodesic)
                return graph.Points.Select(p => list.Min(c => DistanceTo(c, p))).ToArray();
            double edge = 0.0;
            int edges = 0;
            for (int i = 0; i < graph.Points.Length; i++)
                foreach (int j in graph.Neighbours[i]) { edge += graph.Points[i].DistanceTo(graph.Points[j]); edges++; }
            // Each edge is counted from both ends, which leaves the mean unchanged. A mesh with no
            // edges uses 1.
            edge = edges > 0 ? edge / edges : 1.0;
            var sources = new Dictionary<int, double>();
            foreach (var curve in list)
            {
                // At least 64 segments, more on long curves: length 100 with a mean edge of 0.5
                // gives 400.
                var ts = curve.DivideByCount(Math.Max(64, (int)Math.Ceiling(2 * curve.GetLength() / edge)), true) ?? new double[0];
                foreach (var p in ts.Select(curve.PointAt))
                {
                    int node = graph.Nearest(p);
                    // A source starts at its own straight distance to the curve, not 0, so nodes
                    // off the curve are not treated as on it.
                    double d = DistanceTo(curve, graph.Points[node]);
                    // A node nearest several points keeps the smallest distance.
                    sources[node] = sources.TryGetValue(node, out double e) ? Math.Min(e, d) : d;
                }
            }
            return graph.Distances(sources);
        }

        // Mean edge-path distance from the field's lowest nodes to its highest ones.
        private static double FieldSpan(MeshGraph graph, double[] u, double lo, double hi)
        {
            // eps scales with the field's range, so both ends are found despite rounding.
            double eps = 1e-9 * (hi - lo);
            var d = graph.Distances(Enumerable.Range(0, u.Length).Where(i => u[i] <= lo + eps).ToDictionary(i => i, i => 0.0));
            var far = Enumerable.Range(0, u.Length).Where(i => u[i] >= hi - eps && !double.IsInfinity(d[i])).Select(i => d[i]).ToList();
            // If no highest node is reachable from the lowest, the span is 0, which Slice turns
            // into a single layer.
            return far.Count > 0 ? far.Average() : 0.0;
        }

        // Where the level crosses each edge, with the field's direction of rise there (blended from the edge's ends).
        private static List<(Point3d, Vector3d)> Crossings(MeshGraph graph, double[] u, Vector3d[] rise, double level)
        {
            var crossings = new List<(Point3d, Vector3d)>();
            for (int i = 0; i < u.Length; i++)
                foreach (int j in graph.Neighbours[i])
                {
                    // Each edge is taken once, from its lower index, and only where its ends fall
                    // on opposite sides under the same >= rule as MeshSection. The ends' values
                    // then differ, so f never divides by zero.
                    if (j < i || (u[i] >= level) == (u[j] >= level)) continue;
                    double f = (level - u[i]) / (u[j] - u[i]);
                    crossings.Add((graph.Points[i] + f * (graph.Points[j] - graph.Points[i]), rise[i] + f * (rise[j] - rise[i])));
                }
            return crossings;
        }

        // The direction of rise at the crossing nearest a contour point.
        private static Vector3d Rise(List<(Point3d, Vector3d)> crossings, Point3d p)
        {
            var best = Vector3d.ZAxis;
            double bestD = double.MaxValue;
            foreach (var (q, g) in crossings)
                if (q.DistanceTo(p) < bestD) { bestD = q.DistanceTo(p); best = g; }
            // No crossings, or blended directions that cancel, fall back to +Z.
            return best.Unitize() ? best : Vector3d.ZAxis;
        }
    }
}
