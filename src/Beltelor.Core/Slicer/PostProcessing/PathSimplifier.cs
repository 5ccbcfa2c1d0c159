using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Ramer–Douglas–Peucker simplification; the kept points keep all their data.</summary>
    public static class PathSimplifier
    {
        /// <summary>Drops points closer than tolerance to the chord between the kept points around them; ends always stay.</summary>
        public static void Simplify(List<Layer> layers, double tolerance)
        {
            foreach (var layer in layers)
                foreach (var path in layer.Paths)
                {
                    var pts = path.Points;
                    // With fewer than three points there is nothing between the ends to drop.
                    if (pts.Count < 3) continue;
                    var keep = new bool[pts.Count];
                    keep[0] = keep[pts.Count - 1] = true;
                    Mark(pts, 0, pts.Count - 1, tolerance, keep);
                    var kept = new List<PrintPoint>();
                    for (int i = 0; i < pts.Count; i++) if (keep[i]) kept.Add(pts[i]);
                    pts.Clear();
                    pts.AddRange(kept);
                }
        }

        private static void Mark(List<PrintPoint> pts, int first, int last, double tolerance, bool[] keep)
        {
            if (last - first < 2) return;
            // For a closed loop the chord collapses to a point; distances are then taken to that point.
            var chord = new Line(pts[first].Position, pts[last].Position);
            int worst = -1;
            // Starting at tolerance keeps only points strictly further away than it.
            double worstD = tolerance;
            for (int i = first + 1; i < last; i++)
            {
                // The distance is to the segment, not to its infinite line.
                double d = chord.IsValid ? chord.DistanceTo(pts[i].Position, true) : pts[i].Position.DistanceTo(chord.From);
                if (d > worstD) { worstD = d; worst = i; }
            }
            if (worst < 0) return;
            keep[worst] = true;
            // Both halves share the worst point as an end. Recursion depth can grow with the point
            // count.
            Mark(pts, first, worst, tolerance, keep);
            Mark(pts, worst, last, tolerance, keep);
        }
    }
}
