using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Eases each layer change: the end of every loop climbs to the next layer instead of stepping up at the seam.</summary>
    public static class SeamSmoother
    {
        /// <summary>
        /// Over the last distance of arc length of each closed path (below the top layer) the points rise linearly
        /// towards the closest point of the next layer, reaching it at the path's end. Such a path no longer closes on itself;
        /// UnrampedPoints keeps the loop as it was.
        /// </summary>
        public static void Smooth(List<Layer> layers, double distance)
        {
            // Also rejects NaN.
            if (!(distance > 0)) return;
            // The top layer has no next layer and stays closed.
            for (int li = 0; li + 1 < layers.Count; li++)
            {
                var next = layers[li + 1];
                foreach (var path in layers[li].Paths)
                {
                    if (!path.IsClosed || path.Count < 3) continue;
                    var pts = path.Points;
                    // A loop shorter than distance ramps over its whole length.
                    double length = path.Length, ramp = Math.Min(distance, length), run = 0.0;
                    // Positions are collected first so run is measured on the unmoved points.
                    var moved = new Point3d[pts.Count];
                    for (int i = 0; i < pts.Count; i++)
                    {
                        if (i > 0) run += pts[i - 1].Position.DistanceTo(pts[i].Position);
                        // Example: with length 100 and ramp 10, the point 95 along has f 0.5 and
                        // moves halfway.
                        double f = (run - (length - ramp)) / ramp;
                        moved[i] = pts[i].Position;
                        if (f > 0) moved[i] += Math.Min(f, 1.0) * (next.ClosestPoint(pts[i].Position) - pts[i].Position);
                    }
                    path.UnrampedPoints = pts.Select(p => p.Copy()).ToList();
                    for (int i = 0; i < pts.Count; i++) pts[i].Position = moved[i];
                    // Later passes now treat the path as open, and a second Smooth skips it.
                    path.IsClosed = false;
                }
            }
        }
    }
}
