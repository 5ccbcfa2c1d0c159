using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Even point spacing along each path, keeping open ends and sharp corners; a loop keeps starting where it did.</summary>
    public static class PathResampler
    {
        /// <summary>
        /// Between kept points each stretch is divided into equal steps as close to spacing as possible.
        /// A corner is a point where the path turns by more than cornerAngleDeg.
        /// </summary>
        public static void ResamplePreservingCorners(List<Layer> layers, double spacing, double cornerAngleDeg)
        {
            // Also rejects NaN.
            if (!(spacing > 0)) return;
            // A turn is sharper than cornerAngleDeg when the unit directions' dot product falls
            // below this value; 30° gives about 0.866.
            double cornerCos = Math.Cos(cornerAngleDeg * Math.PI / 180.0);
            foreach (var layer in layers)
                foreach (var path in layer.Paths)
                {
                    var pts = path.Points;
                    if (pts.Count < 2) continue;
                    // A loop is divided from its first corner; afterwards it starts again nearest where it started.
                    var start = pts[0].Position;
                    // Index 0 is always kept. Starting a loop at a corner puts its seam there
                    // rather than adding a kept point where the path runs straight.
                    int first = path.IsClosed ? FirstCorner(pts, cornerCos) : 0;
                    if (first > 0) path.SetRing(SeamAligner.Rotate(path.Ring(), first));
                    // Kept points: the start, the end and every sharp corner between.
                    var keep = new List<int> { 0 };
                    for (int i = 1; i < pts.Count - 1; i++)
                    {
                        var a = pts[i].Position - pts[i - 1].Position;
                        var b = pts[i + 1].Position - pts[i].Position;
                        // Zero-length segments fail Unitize and never mark a corner.
                        if (a.Unitize() && b.Unitize() && a * b < cornerCos) keep.Add(i);
                    }
                    keep.Add(pts.Count - 1);

                    var result = new List<PrintPoint> { pts[0] };
                    for (int k = 1; k < keep.Count; k++)
                    {
                        int i0 = keep[k - 1], i1 = keep[k];
                        double length = 0.0;
                        for (int i = i0; i < i1; i++) length += pts[i].Position.DistanceTo(pts[i + 1].Position);
                        // Example: a stretch 10 long at spacing 3 takes 3 steps of 3.33.
                        int steps = Math.Max(1, (int)Math.Round(length / spacing));
                        int seg = i0;
                        double segStart = 0.0;
                        for (int s = 1; s < steps; s++)
                        {
                            double target = length * s / steps;
                            // Stops at i1-1 so seg+1 never passes the stretch's end.
                            while (seg < i1 - 1 && segStart + pts[seg].Position.DistanceTo(pts[seg + 1].Position) < target)
                            {
                                segStart += pts[seg].Position.DistanceTo(pts[seg + 1].Position);
                                seg++;
                            }
                            double segLength = pts[seg].Position.DistanceTo(pts[seg + 1].Position);
                            // A zero-length segment gives t 0; the clamp below absorbs rounding.
                            double t = segLength > 0 ? (target - segStart) / segLength : 0.0;
                            result.Add(PrintPoint.Lerp(pts[seg], pts[seg + 1], Math.Max(0, Math.Min(1, t))));
                        }
                        // A zero-length stretch adds no duplicate of its end, except for the
                        // path's last point, which always stays.
                        if (length > 0 || k == keep.Count - 1) result.Add(pts[i1]);
                    }
                    pts.Clear();
                    pts.AddRange(result);
                    // The new points need not include the old start, so the one nearest it is
                    // used.
                    if (first > 0) path.SetRing(SeamAligner.Rotate(path.Ring(), SeamAligner.Nearest(path.Ring(), new[] { start })));
                }
        }

        // Index of the first point of a closed path where it turns sharply (the closing point wraps to the second); 0 if none.
        private static int FirstCorner(List<PrintPoint> pts, double cornerCos)
        {
            // n leaves out the closing copy of the first point, so at i 0 the previous point is
            // pts[n-1].
            int n = pts.Count - 1;
            for (int i = 0; i < n; i++)
            {
                var a = pts[i].Position - pts[(i + n - 1) % n].Position;
                var b = pts[i + 1].Position - pts[i].Position;
                if (a.Unitize() && b.Unitize() && a * b < cornerCos) return i;
            }
            // 0 also means no rotation is needed.
            return 0;
        }
    }
}
