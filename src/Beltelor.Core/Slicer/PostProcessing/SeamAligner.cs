using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Where each closed path starts and ends (the seam).</summary>
    public enum SeamMode
    {
        /// <summary>Nearest the previous layer's seam (the first layer keeps its start).</summary>
        FollowPrevious = 0,
        /// <summary>
        /// Nearest the world origin.
        /// </summary>
        NearestOrigin = 1,
        /// <summary>The path's point furthest along +X from its centre, nearest the line through the centre along X.</summary>
        PositiveX = 2,
        /// <summary>
        /// As PositiveX, but along +Y, nearest the line through the centre along Y.
        /// </summary>
        PositiveY = 3,
        /// <summary>
        /// Nearest seamPoint.
        /// </summary>
        NearestPoint = 4
    }

    /// <summary>
    /// Chooses the seam of closed paths. Rotate and Nearest also serve the resampler and
    /// spiralizer.
    /// </summary>
    public static class SeamAligner
    {
        /// <summary>Rotates every closed path to start at its seam point; open paths are left as they are.</summary>
        public static void Align(List<Layer> layers, SeamMode mode, Point3d seamPoint)
        {
            List<Point3d> previousSeams = null;
            foreach (var layer in layers)
            {
                var seams = new List<Point3d>();
                foreach (var path in layer.Paths)
                {
                    // Closed paths of two points or fewer keep their start.
                    if (path.IsClosed && path.Count > 2)
                    {
                        var ring = path.Ring();
                        int start = SeamIndex(ring, mode, seamPoint, previousSeams);
                        path.SetRing(Rotate(ring, start));
                    }
                    // Open paths' starts also count as seams for the next layer.
                    if (path.Count > 0) seams.Add(path.Points[0].Position);
                }
                // A layer without paths leaves the previous seams in force.
                if (seams.Count > 0) previousSeams = seams;
            }
        }

        /// <summary>The ring started at index start.</summary>
        internal static List<PrintPoint> Rotate(List<PrintPoint> ring, int start)
        {
            // Example: A B C D with start 2 gives C D A B.
            var rotated = ring.Skip(start).ToList();
            rotated.AddRange(ring.Take(start));
            return rotated;
        }

        /// <summary>Index of the ring point nearest any of the given points.</summary>
        internal static int Nearest(List<PrintPoint> ring, IEnumerable<Point3d> targets)
        {
            // An empty ring or no targets gives 0. The strict comparison keeps the first of
            // equally near points.
            int best = 0;
            double bestD = double.MaxValue;
            foreach (var target in targets)
                for (int i = 0; i < ring.Count; i++)
                {
                    double d = ring[i].Position.DistanceTo(target);
                    if (d < bestD) { bestD = d; best = i; }
                }
            return best;
        }

        private static int SeamIndex(List<PrintPoint> ring, SeamMode mode, Point3d seamPoint, List<Point3d> previousSeams)
        {
            switch (mode)
            {
                case SeamMode.FollowPrevious: return previousSeams == null ? 0 : Nearest(ring, previousSeams);
                case SeamMode.NearestOrigin: return Nearest(ring, new[] { Point3d.Origin });
                case SeamMode.NearestPoint: return Nearest(ring, new[] { seamPoint });
                case SeamMode.PositiveX: return Furthest(ring, Vector3d.XAxis, Vector3d.YAxis);
                case SeamMode.PositiveY: return Furthest(ring, Vector3d.YAxis, Vector3d.XAxis);
                default: return 0;
            }
        }

        // Furthest along dir from the ring's centre; among equally far points the one nearest the centre line.
        private static int Furthest(List<PrintPoint> ring, Vector3d dir, Vector3d side)
        {
            var c = Point3d.Origin;
            foreach (var p in ring) c += p.Position;
            c /= ring.Count;
            // Values of along within tol count as equal, so rounding noise doesn't decide the
            // seam.
            const double tol = 1e-6;
            int best = 0;
            // MinValue ensures the first point is taken.
            double bestAlong = double.MinValue, bestSide = double.MaxValue;
            for (int i = 0; i < ring.Count; i++)
            {
                var v = ring[i].Position - c;
                double along = v * dir, across = Math.Abs(v * side);
                if (along > bestAlong + tol || (along > bestAlong - tol && across < bestSide))
                {
                    // bestAlong keeps the largest value seen, so a near tie cannot lower the bar.
                    best = i; bestAlong = Math.Max(along, bestAlong); bestSide = across;
                }
            }
            return best;
        }
    }
}
