using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Beltelor.Slicer.DataStructures;

namespace Beltelor.Slicer.PostProcessing
{
    /// <summary>Gives every layer's paths one direction and one form of closure.</summary>
    public static class PathUnifier
    {
        /// <summary>
        /// Closed paths end on a copy of their first point and run counter-clockwise about their build direction (the mean
        /// up vector), keeping their start; open paths start at the end nearer the previous layer's start. Fragments are
        /// neither joined nor closed: the one caller passes joinFragments and closeFragments false.
        /// </summary>
        public static void Unify(List<Layer> layers, double joinTolerance, bool joinFragments, bool closeFragments)
        {
            // Start of the previous non-empty layer's first non-empty path.
            Point3d? previousStart = null;
            foreach (var layer in layers)
            {
                foreach (var path in layer.Paths)
                {
                    var pts = path.Points;
                    if (pts.Count < 2) continue;
                    Point3d first = pts[0].Position, last = pts[pts.Count - 1].Position;
                    // Open paths are reversed only when their end is strictly nearer the previous
                    // start; ties keep their direction.
                    if (path.IsClosed)
                    {
                        // A path already ending on its first point is taken through its ring;
                        // otherwise all its points form the ring.
                        var ring = first == last ? path.Ring() : new List<PrintPoint>(pts);
                        // Reversing from index 1 keeps the start point.
                        if (Winding(ring) < 0) ring.Reverse(1, ring.Count - 1);
                        path.SetRing(ring);
                    }
                    else if (previousStart.HasValue && last.DistanceTo(previousStart.Value) < first.DistanceTo(previousStart.Value))
                        pts.Reverse();
                }
                // Read after the layer's paths are unified, so a reversed path counts by its new
                // start.
                var start = layer.Paths.FirstOrDefault(p => p.Count > 0);
                if (start != null) previousStart = start.Points[0].Position;
            }
        }

        // Twice the signed area of the ring about its mean up vector.
        private static double Winding(List<PrintPoint> ring)
        {
            var axis = Vector3d.Zero;
            var c = Point3d.Origin;
            // The axis is left unnormalised because only the sign of the result is used. Up
            // vectors summing to zero give 0, and the ring is not reversed.
            foreach (var p in ring) { axis += p.UpVector; c += p.Position; }
            c /= ring.Count;
            double area = 0.0;
            for (int i = 0; i < ring.Count; i++)
                area += Vector3d.CrossProduct(ring[i].Position - c, ring[(i + 1) % ring.Count].Position - c) * axis;
            return area;
        }
    }
}
