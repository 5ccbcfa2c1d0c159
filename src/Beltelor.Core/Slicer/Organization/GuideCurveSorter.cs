using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace Beltelor.Slicer.Organization
{
    /// <summary>Which point of a contour stands for it when it is placed along the guide.</summary>
    public enum GuideRepresentativeMode { Centroid, ClosestPair, StartPoint, MidParameter, CustomPoints }

    /// <summary>What is sorted: each branch on its own, everything together, or whole branches.</summary>
    public enum GuideGroupMode { PerBranch, Global, PreserveGroups }

    /// <summary>One contour placed on the guide.</summary>
    public class GuideSortRecord
    {
        public Curve Curve { get; set; }
        /// <summary>Position in the branch-major enumeration of the whole input.</summary>
        public int FlatOrdinal { get; set; }
        /// <summary>Arc length from the guide's start to the closest guide point, divided by the guide's length.</summary>
        public double Progress { get; set; }
        public Point3d GuidePoint { get; set; }
        public Point3d RepresentativePoint { get; set; }
        public double DistanceToGuide { get; set; }
        public int SourceBranch { get; set; }
        public int SourceIndex { get; set; }
        /// <summary>Why the contour was skipped (null for a valid one).</summary>
        public string InvalidReason { get; set; }
    }

    public class GuideSortResult
    {
        /// <summary>Sorted records per output branch.</summary>
        public List<List<GuideSortRecord>> Branches { get; } = new List<List<GuideSortRecord>>();
        /// <summary>Input branch of each output branch (-1 for the one Global branch).</summary>
        public List<int> SourceBranchOfOutputBranch { get; } = new List<int>();
        public List<GuideSortRecord> Invalid { get; } = new List<GuideSortRecord>();
        public List<string> Warnings { get; } = new List<string>();
        public int InputCount { get; set; }
        public int ValidCount { get; set; }
        public double GuideLength { get; set; }
        public double MinProgress { get; set; }
        public double MaxProgress { get; set; }
        public double MaxDistance { get; set; }
        /// <summary>Contours with another, distant part of the guide almost as close as the closest one.</summary>
        public int AmbiguousCount { get; set; }
        /// <summary>Sorted items (contours, or branches for PreserveGroups) that belong to a tie group.</summary>
        public int TieCount { get; set; }
        public int LargestTieGroup { get; set; }
        /// <summary>Centroid mode: contours that got the length-weighted centroid (open or non-planar).</summary>
        public int FallbackRepresentativeCount { get; set; }
    }

    /// <summary>Orders contours by where their representative points project onto a guide curve.</summary>
    public static class GuideCurveSorter
    {
        /// <summary>
        /// Sampling density for guides and contours that are not polylines.
        /// </summary>
        private const int Samples = 256;

        /// <summary>
        /// Progress is the normalised arc length of the guide point closest to each contour's representative point.
        /// Items whose progress differs by no more than normalizedTieTolerance (chained) are tied; ties are ordered by
        /// distance to the guide, then source branch, then source index (in both directions). Descending sorts from the
        /// guide's end. Throws ArgumentException when the custom points do not match the curves.
        /// </summary>
        public static GuideSortResult Sort(IReadOnlyList<IReadOnlyList<Curve>> curves, Curve guide, GuideRepresentativeMode mode,
            IReadOnlyList<IReadOnlyList<Point3d>> customOrNull, GuideGroupMode groupMode, bool descending,
            double normalizedTieTolerance, double tolerance)
        {
            if (mode == GuideRepresentativeMode.CustomPoints)
            {
                if (customOrNull.Count != curves.Count)
                    throw new ArgumentException($"Custom Points has {customOrNull.Count} branch(es), Curves has {curves.Count}.");
                // A null branch counts as zero items on either side.
                for (int b = 0; b < curves.Count; b++)
                    if ((customOrNull[b]?.Count ?? 0) != (curves[b]?.Count ?? 0))
                        throw new ArgumentException($"Custom Points branch {b} has {customOrNull[b]?.Count ?? 0} point(s) for {curves[b]?.Count ?? 0} contour(s).");
            }

            var g = Points(guide);
            var arc = new double[g.Count];
            // arc[k] is the length along the guide up to point k, so arc[last] is its total
            // length.
            for (int i = 1; i < g.Count; i++) arc[i] = arc[i - 1] + g[i - 1].DistanceTo(g[i]);
            double length = arc[g.Count - 1];
            bool closedGuide = guide.IsClosed;

            // The extreme starting values let the first valid record set both bounds; they are
            // reset to 0 at the end when none is valid.
            var result = new GuideSortResult { GuideLength = length, MinProgress = double.MaxValue, MaxProgress = double.MinValue };
            var valid = new List<List<GuideSortRecord>>();
            int ordinal = 0, beyondEnds = 0;
            for (int b = 0; b < curves.Count; b++)
            {
                var branch = new List<GuideSortRecord>();
                valid.Add(branch);
                var items = curves[b] ?? new List<Curve>();
                for (int i = 0; i < items.Count; i++)
                {
                    var c = items[i];
                    // The ordinal advances for invalid contours too, so it indexes the whole
                    // input.
                    var r = new GuideSortRecord { Curve = c, FlatOrdinal = ordinal++, SourceBranch = b, SourceIndex = i };
                    if (c == null) r.InvalidReason = "null curve";
                    else if (!c.IsValid) r.InvalidReason = "invalid curve";
                    else if (c.GetLength() <= tolerance) r.InvalidReason = "zero-length curve";
                    else
                    {
                        // Zero-length and invalid curves are rejected first, so the centroid
                        // fallback never divides by a zero total.
                        var rep = Representative(c, mode, mode == GuideRepresentativeMode.CustomPoints ? customOrNull[b][i] : Point3d.Unset, g, tolerance, result);
                        if (!rep.IsValid) r.InvalidReason = "custom point is missing or invalid";
                        else
                        {
                            var best = Project(g, arc, rep);
                            r.RepresentativePoint = rep;
                            r.GuidePoint = best.Point;
                            r.DistanceToGuide = best.Distance;
                            r.Progress = best.Arc / length;
                            if (Ambiguous(g, arc, rep, best, closedGuide, tolerance)) result.AmbiguousCount++;
                            // Only open guides have ends. A contour lying off the guide yet
                            // projecting exactly onto an end likely lies past it.
                            if (!closedGuide && best.Distance > tolerance && (best.Arc <= 0 || best.Arc >= length)) beyondEnds++;
                        }
                    }
                    if (r.InvalidReason != null) { result.Invalid.Add(r); continue; }
                    branch.Add(r);
                    result.ValidCount++;
                    result.MinProgress = Math.Min(result.MinProgress, r.Progress);
                    result.MaxProgress = Math.Max(result.MaxProgress, r.Progress);
                    result.MaxDistance = Math.Max(result.MaxDistance, r.DistanceToGuide);
                }
                result.InputCount += items.Count;
            }
            if (result.ValidCount == 0) { result.MinProgress = 0; result.MaxProgress = 0; }
            if (beyondEnds > 0)
                result.Warnings.Add($"{beyondEnds} contour(s) project onto an end of the guide — they may lie beyond it (extend the guide?).");

            switch (groupMode)
            {
                case GuideGroupMode.PerBranch:
                    // Every input branch yields an output branch, even an empty one, so output
                    // indices match input indices.
                    for (int b = 0; b < valid.Count; b++)
                    {
                        result.Branches.Add(Order(valid[b], r => r.Progress, r => r.DistanceToGuide, r => r.SourceBranch, r => r.SourceIndex, descending, normalizedTieTolerance, result));
                        result.SourceBranchOfOutputBranch.Add(b);
                    }
                    break;
                case GuideGroupMode.Global:
                    result.Branches.Add(Order(valid.SelectMany(x => x).ToList(), r => r.Progress, r => r.DistanceToGuide, r => r.SourceBranch, r => r.SourceIndex, descending, normalizedTieTolerance, result));
                    result.SourceBranchOfOutputBranch.Add(-1);
                    break;
                default:
                    // Empty branches are dropped here. A branch's members keep their input order.
                    // The index key is always 0, so the branch number settles the last ties.
                    var groups = valid.Where(x => x.Count > 0).ToList();
                    foreach (var group in Order(groups, x => x.Average(r => r.Progress), x => x.Average(r => r.DistanceToGuide), x => x[0].SourceBranch, x => 0, descending, normalizedTieTolerance, result))
                    {
                        result.Branches.Add(group);
                        result.SourceBranchOfOutputBranch.Add(group[0].SourceBranch);
                    }
                    break;
            }
            return result;
        }

        // Sorted by progress; runs of items within the tie tolerance of their neighbour are tie groups, ordered by the tie rule.
        private static List<T> Order<T>(List<T> items, Func<T, double> progress, Func<T, double> distance, Func<T, int> branch, Func<T, int> index,
            bool descending, double tieTolerance, GuideSortResult result)
        {
            // Only progress is negated for descending; distance, branch and index stay ascending
            // in both directions.
            var sorted = items.OrderBy(x => descending ? -progress(x) : progress(x)).ThenBy(distance).ThenBy(branch).ThenBy(index).ToList();
            var ordered = new List<T>();
            for (int start = 0; start < sorted.Count;)
            {
                int end = start + 1;
                while (end < sorted.Count && Math.Abs(progress(sorted[end]) - progress(sorted[end - 1])) <= tieTolerance) end++;
                var group = sorted.GetRange(start, end - start);
                if (group.Count > 1)
                {
                    // The counts add up over every Order call, i.e. over all branches in PerBranch
                    // mode.
                    result.TieCount += group.Count;
                    result.LargestTieGroup = Math.Max(result.LargestTieGroup, group.Count);
                    // Inside a tie group, progress no longer matters.
                    group = group.OrderBy(distance).ThenBy(branch).ThenBy(index).ToList();
                }
                ordered.AddRange(group);
                start = end;
            }
            return ordered;
        }

        private static Point3d Representative(Curve c, GuideRepresentativeMode mode, Point3d custom, List<Point3d> guide, double tolerance, GuideSortResult result)
        {
            switch (mode)
            {
                case GuideRepresentativeMode.StartPoint: return c.PointAtStart;
                // When the length parameter cannot be found, the start point is used.
                case GuideRepresentativeMode.MidParameter: return c.NormalizedLengthParameter(0.5, out double t) ? c.PointAt(t) : c.PointAtStart;
                case GuideRepresentativeMode.CustomPoints: return custom;
                case GuideRepresentativeMode.ClosestPair:
                {
                    var pts = Points(c);
                    var best = pts[0];
                    double bestD = double.MaxValue;
                    // Takes the contour point nearest the guide over every segment pair. The cost
                    // is contour segments × guide segments.
                    for (int i = 0; i + 1 < pts.Count; i++)
                        for (int k = 0; k + 1 < guide.Count; k++)
                        {
                            SegmentClosest(pts[i], pts[i + 1], guide[k], guide[k + 1], out var onContour, out var onGuide);
                            double d = onContour.DistanceTo(onGuide);
                            if (d < bestD) { bestD = d; best = onContour; }
                        }
                    return best;
                }
                default:
                {
                    var pts = Points(c);
                    // Only a closed, planar contour with area gets the area centroid; others get
                    // the length-weighted centroid of segment midpoints.
                    if (c.IsClosed && AreaCentroid(pts, tolerance, out var centroid)) return centroid;
                    result.FallbackRepresentativeCount++;
                    var sum = Point3d.Origin;
                    double total = 0.0;
                    for (int i = 0; i + 1 < pts.Count; i++)
                    {
                        double l = pts[i].DistanceTo(pts[i + 1]);
                        sum += l * 0.5 * (pts[i] + pts[i + 1]);
                        total += l;
                    }
                    return sum / total;
                }
            }
        }

        // Area centroid of a closed planar polyline; false when it is not planar or has no area.
        private static bool AreaCentroid(List<Point3d> pts, double tolerance, out Point3d centroid)
        {
            centroid = Point3d.Unset;
            var normal = Vector3d.Zero;
            var mean = Point3d.Origin;
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                // The summed cross products form the vector area. This relies on the list ending
                // on its start, as Points guarantees for closed curves.
                normal += Vector3d.CrossProduct((Vector3d)pts[i], (Vector3d)pts[i + 1]);
                mean += pts[i];
            }
            // The repeated closing point is left out of the mean.
            mean /= pts.Count - 1;
            if (!normal.Unitize()) return false;
            // Planar means every point lies within tolerance of the plane through the mean.
            foreach (var p in pts) if (Math.Abs((p - mean) * normal) > tolerance) return false;
            double area = 0.0;
            var sum = Point3d.Origin;
            for (int i = 1; i + 1 < pts.Count; i++)
            {
                // Triangle fan from pts[0], with signed areas taken along the normal. Triangles
                // outside a concave outline then subtract, and the total comes out positive
                // because the normal shares the winding.
                double a = 0.5 * (Vector3d.CrossProduct(pts[i] - pts[0], pts[i + 1] - pts[0]) * normal);
                area += a;
                sum += a * (pts[0] + pts[i] + pts[i + 1]) / 3.0;
            }
            // Compared with tolerance squared because it is an area.
            if (Math.Abs(area) <= tolerance * tolerance) return false;
            centroid = sum / area;
            return true;
        }

        private struct Projection { public Point3d Point; public double Arc, Distance; }

        private static Projection Project(List<Point3d> g, double[] arc, Point3d p)
        {
            var best = new Projection { Distance = double.MaxValue };
            for (int k = 0; k + 1 < g.Count; k++)
            {
                var q = Closest(g[k], g[k + 1], p, out double s);
                double d = q.DistanceTo(p);
                // Strict < keeps the earlier segment on equal distances, i.e. the smaller arc
                // length.
                if (d < best.Distance) best = new Projection { Point = q, Arc = arc[k] + s * (arc[k + 1] - arc[k]), Distance = d };
            }
            return best;
        }

        // Another part of the guide, well away along it from the closest point, nearly as close.
        private static bool Ambiguous(List<Point3d> g, double[] arc, Point3d p, Projection best, bool closed, double tolerance)
        {
            double length = arc[g.Count - 1];
            for (int k = 0; k + 1 < g.Count; k++)
            {
                var q = Closest(g[k], g[k + 1], p, out double s);
                // On a closed guide the separation is measured the short way round.
                double separation = Math.Abs(arc[k] + s * (arc[k + 1] - arc[k]) - best.Arc);
                if (closed) separation = Math.Min(separation, length - separation);
                // The rival point must lie farther along the guide than the contour is from it, so
                // the segments next to the closest point do not count. It must also be within 10%
                // of the closest distance.
                if (separation > best.Distance + tolerance && q.DistanceTo(p) <= 1.1 * best.Distance + tolerance) return true;
            }
            return false;
        }

        private static Point3d Closest(Point3d a, Point3d b, Point3d p, out double s)
        {
            var d = b - a;
            double dd = d * d;
            // A degenerate segment gives s = 0; s is otherwise clamped to [0, 1].
            s = dd > 0 ? Math.Max(0, Math.Min(1, ((p - a) * d) / dd)) : 0.0;
            return a + s * d;
        }

        // Closest points between segments p0p1 and q0q1.
        private static void SegmentClosest(Point3d p0, Point3d p1, Point3d q0, Point3d q1, out Point3d onP, out Point3d onQ)
        {
            Vector3d d1 = p1 - p0, d2 = q1 - q0, r = p0 - q0;
            double a = d1 * d1, e = d2 * d2, f = d2 * r;
            double s, t;
            if (a <= 0 && e <= 0) { s = t = 0; }
            else if (a <= 0) { s = 0; t = Math.Max(0, Math.Min(1, f / e)); }
            else
            {
                double c = d1 * r;
                if (e <= 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
                else
                {
                    double b = d1 * d2, denom = a * e - b * b;
                    // Parallel segments (denom 0) start from s = 0. When t falls outside [0, 1],
                    // it is clamped and s is recomputed for the clamped t.
                    s = denom > 0 ? Math.Max(0, Math.Min(1, (b * f - c * e) / denom)) : 0.0;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Math.Max(0, Math.Min(1, -c / a)); }
                    else if (t > 1) { t = 1; s = Math.Max(0, Math.Min(1, (b - c) / a)); }
                }
            }
            onP = p0 + s * d1;
            onQ = q0 + t * d2;
        }

        // The curve's polyline points, or a dense sampling of it (ends included; closed curves end on their start).
        private static List<Point3d> Points(Curve c)
        {
            if (c.TryGetPolyline(out var pl)) return pl.ToList();
            var ts = c.DivideByCount(Samples, true);
            var pts = ts.Select(c.PointAt).ToList();
            // Appending the start adds the closing segment, so polylines and samplings are treated
            // the same way.
            if (c.IsClosed) pts.Add(pts[0]);
            return pts;
        }
    }
}
